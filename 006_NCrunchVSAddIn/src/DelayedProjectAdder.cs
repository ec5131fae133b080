/*
 * Defers adding a project until its MSBuild XML can be fetched. The proxy is asked from the UI
 * queue. When XML arrives, the add action is queued on the UI with the stored path; when none
 * arrives, the whole request is retried after 500 ms.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core.Threading;
using nCrunch.VSAddIn.Synchronisation;
using System;

namespace nCrunch.VSAddIn
{
    public class DelayedProjectAdder
    {
        private FilePath _projectFilePath;
        private IMSBuildProjectDataProxy _buildDataProxy;
        private Action<FilePath> _addProjectAction;

        public DelayedProjectAdder(FilePath projectFilePath, IMSBuildProjectDataProxy buildDataProxy, Action<FilePath> addProjectAction)
        {
            _addProjectAction = addProjectAction;
            _buildDataProxy = buildDataProxy;
            _projectFilePath = projectFilePath;
        }

        public void AddProjectWhenXmlIsAvailable()
        {
            tryGetXml();
        }

        /// <summary>
        /// There is no retry limit, so a project whose XML never becomes available keeps being
        /// polled. The XML is only checked for null and is not otherwise used.
        /// </summary>
        private void tryGetXml()
        {
            QueuedActionHandler.QueueUIAction(() =>
            {
                _buildDataProxy.GetBuildXmlForProjectASync(_projectFilePath, (projectFilePath, buildXml) =>
                {
                    if (buildXml != null)
                    {
                        QueuedActionHandler.QueueUIAction(() =>
                        {
                            _addProjectAction(_projectFilePath);
                        }, false);
                    }
                    else
                    {
                        ServiceLocator.Get<ITimerFactory>().InvokeTimedAction(TimeSpan.FromMilliseconds(500), tryGetXml, false);
                    }
                });
            }, false);
        }
    }
}
