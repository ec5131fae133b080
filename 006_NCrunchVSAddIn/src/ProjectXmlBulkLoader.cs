/*
 * Requests build XML for a batch of project files asynchronously and publishes one
 * DteProjectsAddedWithBuildXmlEvent after every callback has arrived. LoadXmlForProjects sets a
 * countdown to the number of paths and starts one request per path. Each callback stores its XML
 * under a lock and decrements the count, and the callback that reaches zero builds the project
 * list and publishes it. An empty batch publishes an empty event at once.
 */
using System.Collections.Generic;
using nCrunch.Client.Synchronisation;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.VSAddIn.Synchronisation;
using nCrunch.Client.Synchronisation.SynchronisationEvents;

namespace nCrunch.VSAddIn;

public class ProjectXmlBulkLoader
{
    private int _projectsLeftToLoad;
    private IMSBuildProjectDataProxy _dataProxy;
    private IDEDescriptor _ideDescriptor;
    private BuildEngineId _buildEngineId;
    /// <summary>
    /// Keyed by path, so a path repeated in one batch keeps only its last XML while still counting
    /// down once per request.
    /// </summary>
    private IDictionary<FilePath, BuildXml> _loadedXmlByProjectFilePath = new Dictionary<FilePath, BuildXml>();

    public ProjectXmlBulkLoader(IMSBuildProjectDataProxy dataProxy, IDEDescriptor ideDescriptor, BuildEngineId buildEngineId)
    {
        _ideDescriptor = ideDescriptor;
        _buildEngineId = buildEngineId;
        _dataProxy = dataProxy;
    }

    public void LoadXmlForProjects(FilePath[] projectFilePaths)
    {
        if (projectFilePaths.Length == 0)
        {
            EventRouter.Publish(new DteProjectsAddedWithBuildXmlEvent(new DteProject[0], _ideDescriptor, _buildEngineId));
            return;
        }

        // Set before any request starts so that a callback arriving synchronously decrements from
        // the full count.
        _projectsLeftToLoad = projectFilePaths.Length;

        foreach (var projectFilePath in projectFilePaths)
        {
            _dataProxy.GetBuildXmlForProjectASync(projectFilePath, projectXmlLoaded);
        }
    }

    private void projectXmlLoaded(FilePath projectFilePath, BuildXml xml)
    {
        lock (_loadedXmlByProjectFilePath)
        {
            _loadedXmlByProjectFilePath[projectFilePath] = xml;
            _projectsLeftToLoad--;

            if (_projectsLeftToLoad == 0)
            {
                addProjects();
            }
        }
    }

    private void addProjects()
    {
        var projects = new List<DteProject>();

        foreach (var loadedXmlPair in _loadedXmlByProjectFilePath)
        {
            projects.Add(new DteProject(loadedXmlPair.Key, loadedXmlPair.Value, false));
        }

        EventRouter.Publish(new DteProjectsAddedWithBuildXmlEvent(projects, _ideDescriptor, _buildEngineId));
    }
}
