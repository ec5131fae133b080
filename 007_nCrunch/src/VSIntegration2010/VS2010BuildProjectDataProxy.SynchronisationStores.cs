/*
 * Implements the MSBuild project data proxy on top of two stores and an injected synchronisation
 * agent.
 */
using nCrunch.VSAddIn.Synchronisation;
namespace nCrunch.VSIntegration2010
{
public class VS2010BuildProjectDataProxy : IMSBuildProjectDataProxy {
    private readonly ISourceSynchronisationAgent synchronisationAgent;
    /// <summary>
    /// Both stores are created once per proxy and never replaced, so each getter returns the same
    /// object on every call.
    /// </summary>
    private readonly IProjectReferenceSynchronisationStore referenceStore = new ProjectReferenceSynchronisationStore();
    private readonly IOutputPathSynchronisationStore outputPathStore = new OutputPathSynchronisationStore();

    public VS2010BuildProjectDataProxy(ISourceSynchronisationAgent synchronisationAgent){
        this.synchronisationAgent = synchronisationAgent;
    }

    public IProjectReferenceSynchronisationStore getProjectReferenceSynchronisationStore() {
        return this.referenceStore;
    }

    public IOutputPathSynchronisationStore getProjectOutputPathStore() {
        return this.outputPathStore;
    }

    /// <summary>
    /// Delegates to the agent instead of writing into outputPathStore, so this call leaves that
    /// store as it was.
    /// </summary>
    public void SetProjectOutputPath(string projectPath, string outputPath) {
        this.synchronisationAgent.setProjectBinaryOutputPath(projectPath, outputPath);
    }
}
}
