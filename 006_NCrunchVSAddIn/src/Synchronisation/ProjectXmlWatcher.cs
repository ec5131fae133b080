/*
 * Tracks when project files change on disk and turns each change into a fresh
 * DteProjectChangedEvent carrying the project's build XML. Projects are first offered to the
 * MSBuild data proxy's own change notifications, and only those it refuses are polled. Polling
 * stores each project's last change time and rechecks it every 1500 ms through a private routed
 * event. Both paths end in projectHasChanged, which fetches XML asynchronously, keeps one request
 * per project outstanding, and publishes only when the XML differs from the last copy seen.
 * SubscribeToEvents must be called before anything happens, and a SystemDisabledEvent clears the
 * cached XML and ends polling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Synchronisation;
using SynchronisationEvents = nCrunch.Client.Synchronisation.SynchronisationEvents;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core.ChangeTracking;
using nCrunch.Core.Events;
using nCrunch.Core.Threading;

namespace nCrunch.VSAddIn.Synchronisation
{
    public class ProjectXmlWatcher
    {
        /// <summary>
        /// Holds polled projects only, each mapped to the change time last read from the proxy; it
        /// is guarded by _projectFilesLockHandle because the timer-driven check and the event
        /// handlers both touch it.
        /// </summary>
        private readonly IDictionary<FilePath, DateTime> _projectFilesUnderWatchWithLastChangedTime = new Dictionary<FilePath, DateTime>();
        private readonly object _projectFilesLockHandle = new object();
        /// <summary>
        /// While false, the next scheduled check returns without re-arming the timer, so polling
        /// stops; startWatchingProject turns it back on when a project needs polling.
        /// </summary>
        private bool _isWatching;

        /// <summary>
        /// Last XML published per project, used to drop results that compare as the same.
        /// </summary>
        private Dictionary<FilePath, BuildXml> _lastKnownXmlByProjectFilePath = new Dictionary<FilePath, BuildXml>();
        /// <summary>
        /// Projects with an XML request still outstanding, so repeated changes do not stack up
        /// requests.
        /// </summary>
        private HashSet<FilePath> _projectFilesWithPendingXmlRequests = new HashSet<FilePath>();
        private IMSBuildProjectDataProxy _xmlProxy;

        public void SubscribeToEvents()
        {
            EventRouter.SubscribeTo<SynchronisationEvents.DteProjectsAddedWithBuildXmlEvent>(projectsAdded);
            EventRouter.SubscribeTo<SynchronisationEvents.DteProjectChangedEvent>(projectChanged);
            EventRouter.SubscribeTo<SynchronisationEvents.DteProjectRemovedEvent>(projectRemoved);
            EventRouter.SubscribeTo<ProjectFilesNeedCheckingEvent>(projectFilesNeedChecking);
            EventRouter.SubscribeTo<SystemDisabledEvent>(systemDisabled);
        }

        /// <summary>
        /// Resolved on first use; setting ChangeEventHandler here means changes the proxy reports
        /// itself take the same projectHasChanged path as polled ones.
        /// </summary>
        private IMSBuildProjectDataProxy XmlProxy
        {
            get
            {
                if (_xmlProxy == null)
                {
                    _xmlProxy = ServiceLocator.Get<IMSBuildProjectDataProxy>();
                    _xmlProxy.ChangeEventHandler = projectHasChanged;
                }

                return _xmlProxy;
            }
        }

        private void projectsAdded(SynchronisationEvents.DteProjectsAddedWithBuildXmlEvent addedEvent)
        {
            foreach (var project in addedEvent.Projects)
            {
                // Polling is only the fallback for projects the proxy cannot subscribe to.
                if (!XmlProxy.TrySubscribeToChangeEvent(project.ProjectFilePath))
                    startWatchingProject(project.ProjectFilePath);
            }
        }

        /// <summary>
        /// Drops whichever watch the project had and sets up a new one, so a project can move
        /// between proxy notification and polling; this handler also receives the events
        /// projectHasChanged publishes.
        /// </summary>
        private void projectChanged(SynchronisationEvents.DteProjectChangedEvent changeEvent)
        {
            if (!XmlProxy.TryUnsubscribeFromChangeEvent(changeEvent.ProjectFilePath))
                stopWatchingProject(changeEvent.ProjectFilePath);

            if (!XmlProxy.TrySubscribeToChangeEvent(changeEvent.ProjectFilePath))
                startWatchingProject(changeEvent.ProjectFilePath);
        }

        private void projectRemoved(SynchronisationEvents.DteProjectRemovedEvent removedEvent)
        {
            if (!XmlProxy.TryUnsubscribeFromChangeEvent(removedEvent.ProjectFilePath))
                stopWatchingProject(removedEvent.ProjectFilePath);
        }

        private void startWatchingProject(FilePath projectFilePath)
        {
            try
            {
                var lastChangedTimeForProject = XmlProxy.GetTimeLastChangedForProject(projectFilePath);

                // With no change time there is nothing to compare against, so the project is not
                // polled; a thrown error likewise leaves it out and does not start the timer.
                if (!lastChangedTimeForProject.HasValue)
                    return;

                lock (_projectFilesLockHandle)
                    _projectFilesUnderWatchWithLastChangedTime[projectFilePath] = lastChangedTimeForProject.Value;
            }
            catch
            {
                return;
            }

            // Only a project added while polling is off starts the timer; later ones join the
            // running loop.
            if (!_isWatching)
                startWatching();
        }

        private void stopWatchingProject(FilePath projectFilePath)
        {
            lock (_projectFilesLockHandle)
            {
                if(_projectFilesUnderWatchWithLastChangedTime.ContainsKey(projectFilePath))
                   _projectFilesUnderWatchWithLastChangedTime.Remove(projectFilePath);
            }
        }

        private void systemDisabled(SystemDisabledEvent e)
        {
            lock (_lastKnownXmlByProjectFilePath)
                _lastKnownXmlByProjectFilePath.Clear();
            XmlProxy.UnsubscribeFromAllChangeEvents();
            StopWatching();
        }

        public void StopWatching()
        {
            _isWatching = false;
        }

        private void startWatching()
        {
            setTimer();
            _isWatching = true;
        }

        /// <summary>
        /// Schedules watchProjects to run after 1500 ms; checkProjectsForChanges calls this again
        /// at the end of every pass, which keeps the loop going.
        /// </summary>
        private void setTimer()
        {
            ServiceLocator.Get<ITimerFactory>().InvokeTimedAction(new TimeSpan(0, 0, 0, 0, 1500), watchProjects);
        }

        /// <summary>
        /// Publishing instead of checking directly routes the tick through EventRouter to
        /// projectFilesNeedChecking.
        /// </summary>
        private static void watchProjects()
        {
            EventRouter.Publish(new ProjectFilesNeedCheckingEvent());
        }

        private void projectFilesNeedChecking(ProjectFilesNeedCheckingEvent e)
        {
            checkProjectsForChanges();
        }

        private void checkProjectsForChanges()
        {
            if (!_isWatching)
                return;

            IDictionary<FilePath, DateTime> projectFilesUnderWatchWithLastChangedTime;

            // Copies the map under the lock so the proxy calls below run without holding it, and
            // adds or removes from other handlers cannot disturb the loop.
            lock (_projectFilesLockHandle)
                projectFilesUnderWatchWithLastChangedTime = _projectFilesUnderWatchWithLastChangedTime.ToDictionary(x=>x.Key, x=>x.Value);

            foreach (var file in projectFilesUnderWatchWithLastChangedTime)
            {
                try
                {
                    checkProjectForChanges(file);
                }
                catch (Exception e)
                {
                    ServiceLocator.Get<IErrorHandler>().LogException(e, ErrorCategory.Regular);
                }
            }

            setTimer();
        }

        private void checkProjectForChanges(KeyValuePair<FilePath, DateTime> projectWithLastChangedTime)
        {
            DateTime? lastChangedTimeForProject;

            try
            {
                lastChangedTimeForProject = XmlProxy.GetTimeLastChangedForProject(projectWithLastChangedTime.Key);
            }
            catch
            {
                return;
            }

            // Any difference counts, earlier or later: stored 10:00 and read 10:05 stores 10:05
            // and requests XML. A missing time is stored as DateTime.MinValue, and while it stays
            // missing every pass reports a change again, with the pending set holding that to one
            // outstanding request.
            if (!lastChangedTimeForProject.HasValue || lastChangedTimeForProject.Value != projectWithLastChangedTime.Value)
            {
                lock (_projectFilesLockHandle)
                    _projectFilesUnderWatchWithLastChangedTime[projectWithLastChangedTime.Key] = lastChangedTimeForProject ?? DateTime.MinValue;

                projectHasChanged(projectWithLastChangedTime.Key);
            }
        }

        private void projectHasChanged(FilePath projectFilePath)
        {
            // A project already waiting for XML is skipped, so a burst of changes yields one
            // request.
            lock (_projectFilesWithPendingXmlRequests)
            {
                if (_projectFilesWithPendingXmlRequests.Contains(projectFilePath))
                    return;

                _projectFilesWithPendingXmlRequests.Add(projectFilePath);
            }

            XmlProxy.GetBuildXmlForProjectASync(projectFilePath, (projFilePath, xml) =>
            {
                // When the XML comes back null, the path is taken out of the pending set, so later
                // changes to that project can request XML again.
                if (xml == null)
                {
                    lock (_projectFilesWithPendingXmlRequests)
                        _projectFilesWithPendingXmlRequests.Remove(projFilePath);
                }

                if (xml != null)
                {
                    // Non-null XML is handled as a queued core action, and the pending entry is
                    // cleared only there, so another request for the same project can start only
                    // after that.
                    QueuedActionHandler.QueueCoreAction(() =>
                    {
                        lock (_projectFilesWithPendingXmlRequests)
                            _projectFilesWithPendingXmlRequests.Remove(projFilePath);

                        lock (_lastKnownXmlByProjectFilePath)
                        {
                            var lastKnownXml = _lastKnownXmlByProjectFilePath.TryGet(projFilePath);
                            // XML identical to the last published copy ends here without an event.
                            if (lastKnownXml != null && lastKnownXml.IsSameAs(xml))
                                return;

                            _lastKnownXmlByProjectFilePath[projFilePath] = xml;
                        }

                        EventRouter.Publish(new SynchronisationEvents.DteProjectChangedEvent(projFilePath, ProjectChangeSource.FileSystem, xml));
                    });
                }
            });
        }

        /// <summary>
        /// Internal tick event; LogDispatchMessages is false to keep the tick, which fires every
        /// 1500 ms, out of dispatch logging.
        /// </summary>
        private class ProjectFilesNeedCheckingEvent : RoutedEvent
        {
            protected override string GetEventSummary()
            {
                return null;
            }

            public override bool LogDispatchMessages => false;
        }
    }
}
