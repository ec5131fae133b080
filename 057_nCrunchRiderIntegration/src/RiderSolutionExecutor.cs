/*
 * Loads a solution through SolutionFile for the Rider IDE version and keeps an in-memory list of
 * its projects, each holding its project file's UTF-8 content wrapped in BuildXml. Project added
 * and removed events keep that list current. A single static instance is held, and
 * ExecuteUsingSolution unsubscribes the previous one before constructing the next. When the engine
 * reports initialisation, the whole list is published with the current build engine id. A build
 * engine change stores the new id and requests a system reset.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using nCrunch.Client;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Synchronisation;
using nCrunch.Client.Synchronisation.SynchronisationEvents;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.RiderIntegration.Events;
using nCrunch.Core.Events;

namespace nCrunch.RiderIntegration;

public class RiderSolutionExecutor
{
    /// <summary>
    /// The current executor, replaced on every ExecuteUsingSolution call.
    /// </summary>
    private static RiderSolutionExecutor _executor;

    private List<DteProject> _projects;
    private BuildEngineId _buildEngineId;

    public static void ExecuteUsingSolution(FilePath solutionFilePath, BuildEngineId buildEngineId)
    {
        // Unsubscribing the old instance first stops it from handling events for the previous
        // solution alongside the new one.
        _executor?.Dispose();
        _executor = new RiderSolutionExecutor(solutionFilePath, buildEngineId);
    }
    public RiderSolutionExecutor(FilePath solutionFilePath, BuildEngineId buildEngineId)
    {
        _buildEngineId = buildEngineId;

        var solutionFile = new SolutionFile();
        solutionFile.LoadFile(solutionFilePath, IDEVersion.RIDER);
        EventRouter.Publish(new DteSolutionOpenedEvent(solutionFilePath, solutionFile.ProjectFiles));
        _projects = solutionFile
            .ProjectFiles
            .Select(p => new DteProject(p,
                                            new BuildXml(p.ReadContentAsString(Encoding.UTF8)),
                                            false))
            .ToList();

        // Handlers are subscribed before the bootstrap-completed event is published, so events
        // raised in response can reach this instance.
        EventRouter.SubscribeTo<EngineInitialisedEvent>(engineInitialised);
        EventRouter.SubscribeTo<DteProjectAddedEvent>(projectAdded);
        EventRouter.SubscribeTo<DteProjectRemovedEvent>(projectRemoved);
        EventRouter.SubscribeTo<RiderBuildEngineChangedEvent>(riderBuildEngineChanged);
        EventRouter.Publish(new RiderEngineBootstrapCompletedEvent());
    }

    private void projectAdded(DteProjectAddedEvent e)
    {
        // A path already in the list is ignored, so a repeated add event still leaves one entry
        // per project file.
        if (_projects.Any(p => p.ProjectFilePath == e.ProjectFilePath))
            return;

        _projects.Add(new DteProject(e.ProjectFilePath,
            new BuildXml(e.ProjectFilePath.ReadContentAsString(Encoding.UTF8)),
            false));
    }

    private void projectRemoved(DteProjectRemovedEvent e) => _projects.RemoveAll(p => p.ProjectFilePath == e.ProjectFilePath);

    public void engineInitialised(EngineInitialisedEvent e)
    {
        EventRouter.Publish(new DteProjectsAddedWithBuildXmlEvent(_projects.ToArray(), new IDEDescriptor(IDEVersion.RIDER), _buildEngineId));
    }

    private void riderBuildEngineChanged(RiderBuildEngineChangedEvent e)
    {
        _buildEngineId = e.NewBuildEngineId;
        EventRouter.Publish(new SystemResetRequiredEvent());
    }

    public void Dispose()
    {
        EventRouter.UnsubscribeFrom<EngineInitialisedEvent>(engineInitialised);
        EventRouter.UnsubscribeFrom<DteProjectAddedEvent>(projectAdded);
        EventRouter.UnsubscribeFrom<DteProjectRemovedEvent>(projectRemoved);
        EventRouter.UnsubscribeFrom<RiderBuildEngineChangedEvent>(riderBuildEngineChanged);
    }
}
