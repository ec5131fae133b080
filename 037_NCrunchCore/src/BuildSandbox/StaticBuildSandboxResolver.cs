/*
 * Resolver with nothing to prepare. InitialiseSandbox does nothing, ConfigFile looks up the given
 * file name in the working directory each time, and the process loader gets a null sandbox
 * directory.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core.ProcessManagement;

namespace nCrunch.Core.BuildSandbox
{
    public class StaticBuildSandboxResolver : IBuildSandboxResolver
    {
        private string _buildConfigFileName;

        public StaticBuildSandboxResolver(string buildConfigFileName)
        {
            _buildConfigFileName = buildConfigFileName;
            ProcessLoader = new DefaultProcessLoader(null);
        }

        public void InitialiseSandbox(EffectiveProcessorArchitecture processorArchitecture, string exeTitle)
        {

        }

        /// <summary>
        /// Looked up by name in the working directory on each read.
        /// </summary>
        public FilePath ConfigFile => ServiceLocator.Get<IWorkingDirectory>().Value.GetFile(_buildConfigFileName);
        public IProcessLoader ProcessLoader { get; private set; }
    }
}
