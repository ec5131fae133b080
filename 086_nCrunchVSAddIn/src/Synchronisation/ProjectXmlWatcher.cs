/*
 * Watches MSBuild project files for changes and republishes their build XML when it really
 * differs. Added or changed DTE projects are handed to the project-data proxy for change
 * subscriptions, and their last-changed times are recorded in a shared, locked dictionary. Once a
 * time is recorded, a polling loop starts: a 1.5-second one-shot timer publishes a private trigger
 * event, each pass compares stored and current times, and the pass then re-arms the timer. When a
 * time differs, the build XML is read asynchronously and compared with a per-project cache. Only
 * real differences are published as a DteProjectChangedEvent, which this class also receives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Synchronisation;
using nCrunch.Client.Synchronisation.SynchronisationEvents;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Core.ChangeTracking;
using nCrunch.Core.Events;

namespace nCrunch.VSAddIn.Synchronisation
{
    public class ProjectXmlWatcher
    {
        /// <summary>
        /// Gates the polling loop. A pass that finds it false returns without re-arming the timer,
        /// so stopping takes effect after at most one pending tick.
        /// </summary>
        private bool _watching;
        private IMSBuildProjectDataProxy _builder;
        /// <summary>
        /// Holds the last seen change time for each polled project. It is read and written from
        /// thread-pool handlers, so every access goes through _lastChangedLock.
        /// </summary>
        private readonly IDictionary<FilePath, DateTime> _lastChangedDates = new Dictionary<FilePath, DateTime>();
        private readonly object _lastChangedLock = new object();

        private Dictionary<FilePath, BuildXml> cachedBuildXml = new Dictionary<FilePath, BuildXml>();

        public void SubscribeToEvents()
        {
            EventRouter.SubscribeTo<DteProjectsAddedWithBuildXmlEvent>(BuildProjectWatcher, EventSubscriptionThread.ThreadPoolThread);
            EventRouter.SubscribeTo<DteProjectChangedEvent>(BuildProjectWatcher, EventSubscriptionThread.ThreadPoolThread);
            EventRouter.SubscribeTo<DteProjectRemovedEvent>(BuildProjectWatcher, EventSubscriptionThread.ThreadPoolThread);
            EventRouter.SubscribeTo<TriggerWatchPass>(BuildProjectWatcher, EventSubscriptionThread.ThreadPoolThread);
            EventRouter.SubscribeTo<SystemDisabledEvent>(BuildProjectWatcher, EventSubscriptionThread.ThreadPoolThread);
        }

        /// <summary>
        /// Creates the proxy lazily on first use and wires its change callback once, so every
        /// overload below shares one proxy instance.
        /// </summary>
        private IMSBuildProjectDataProxy BuildProjectWatcher()
        {
            if (_builder == null)
            {
                _builder = ServiceLocator.Get<IMSBuildProjectDataProxy>();
                _builder.ChangeEventHandler = ProjectOrDependentFileChanged;
            }
            return _builder;
        }

        private void BuildProjectWatcher(DteProjectsAddedWithBuildXmlEvent e)
        {
            foreach (var projectState in e.Projects)
            {
                // When the subscription call returns false, the project's current change time is
                // recorded instead, which puts it into the polling pass.
                if (!BuildProjectWatcher().TrySubscribeToChangeEvent(projectState.ProjectFilePath))
                    ProjectOrDependentFileChanged(projectState.ProjectFilePath);
            }
        }

        private void BuildProjectWatcher(DteProjectChangedEvent e)
        {
            // Drops any old subscription or polled entry before re-subscribing. The
            // DteProjectChangedEvent published from OnBuildXmlRead also arrives here.
            if (!BuildProjectWatcher().TryUnsubscribeFromChangeEvent(e.ProjectFilePath))
                ProjectXmlRemoved(e.ProjectFilePath);
            if (!BuildProjectWatcher().TrySubscribeToChangeEvent(e.ProjectFilePath))
                ProjectOrDependentFileChanged(e.ProjectFilePath);
        }

        private void BuildProjectWatcher(DteProjectRemovedEvent e)
        {
            if (!BuildProjectWatcher().TryUnsubscribeFromChangeEvent(e.ProjectFilePath))
                ProjectXmlRemoved(e.ProjectFilePath);
        }

        /// <summary>
        /// Records the project's current change time, then makes sure the polling loop is running.
        /// A null time or any exception from the proxy leaves the project unrecorded and the loop
        /// unstarted.
        /// </summary>
        private void ProjectOrDependentFileChanged(FilePath projectFilePath)
        {
            DateTime? changed = null;
            try
            {
                changed = BuildProjectWatcher().GetTimeLastChangedForProject(projectFilePath);
                if (changed == null)
                    return;
                lock (_lastChangedLock)
                    _lastChangedDates[projectFilePath] = (DateTime)changed;
            }
            catch
            {
                return;
            }

            if (!_watching)
                StartWatching();
        }

        private void ProjectXmlRemoved(FilePath projectFilePath)
        {
            lock (_lastChangedLock)
            {
                if (_lastChangedDates.ContainsKey(projectFilePath))
                    _lastChangedDates.Remove(projectFilePath);
            }
        }

        /// <summary>
        /// On disable, empties the build XML cache and drops all subscriptions. It then clears the
        /// watching flag, so the next pass returns without re-arming.
        /// </summary>
        private void BuildProjectWatcher(SystemDisabledEvent e)
        {
            cachedBuildXml.Clear();
            BuildProjectWatcher().UnsubscribeFromAllChangeEvents();
            StopWatching();
        }

        public void StopWatching()
        {
            _watching = false;
        }

        private void StartWatching()
        {
            // The timer is armed before the flag is set. It only fires after 1.5 seconds, so the
            // flag is already true when the pass runs.
            EnqueueWatchPassTiming();
            _watching = true;
        }

        private static void EnqueueWatchPassTiming()
        {
            ServiceLocator.Get<ITimerFactory>().InvokeTimedAction(TimeSpan.FromMilliseconds(1500), NextWatchPassRequired, repeating: false);
        }

        private static void NextWatchPassRequired()
        {
            EventRouter.Publish(new TriggerWatchPass());
        }

        private void BuildProjectWatcher(TriggerWatchPass _)
        {
            PerformWatchPass();
        }

        private void PerformWatchPass()
        {
            if (!_watching)
                return;
            IDictionary<FilePath, DateTime> projectsToCheck;
            lock (_lastChangedLock)
                projectsToCheck = _lastChangedDates.ToDictionary(d => d.Key, d => d.Value);
            foreach (var entry in projectsToCheck)
            {
                try
                {
                    ProcessCheckedProject(entry);
                }
                catch (Exception ex)
                {
                    ServiceLocator.Get<IErrorHandler>().LogException(ex);
                }
            }
            // Re-arming only after all projects are checked means passes never overlap; they are
            // spaced 1.5 seconds from the end of the previous pass.
            EnqueueWatchPassTiming();
        }

        private void ProcessCheckedProject(KeyValuePair<FilePath, DateTime> previousChangeInfo)
        {
            DateTime? newChangeDate = null;
            try
            {
                newChangeDate = BuildProjectWatcher().GetTimeLastChangedForProject(previousChangeInfo.Key);
            }
            catch
            {
                // This is intentionally greedy - failure to read files like this is fine
                return;
            }
            // A null time counts as a change and is stored as DateTime.MinValue. For example, a
            // stored 10:00 and a current 10:05 updates the entry to 10:05 and requests fresh build
            // XML.
            if (newChangeDate == null || newChangeDate != previousChangeInfo.Value)
            {
                lock (_lastChangedLock)
                    _lastChangedDates[previousChangeInfo.Key] = newChangeDate ?? DateTime.MinValue;

                ProcessProjectChange(previousChangeInfo.Key);
            }
        }

        private void ProcessProjectChange(FilePath projectFilePath)
        {
            BuildProjectWatcher().GetBuildXmlForProjectASync(projectFilePath, OnBuildXmlRead);
        }

        /// <summary>
        /// Runs as the callback of the asynchronous read. Null XML is ignored, and XML that
        /// IsSameAs reports equal to the cached copy publishes nothing, so touching a file without
        /// changing its content causes no event.
        /// </summary>
        private void OnBuildXmlRead(FilePath projectFilePath, BuildXml buildXml)
        {
            if (buildXml == null)
                return;

            var cached = cachedBuildXml.TryGet(projectFilePath);
            if (cached != null)
            {
                if (cached.IsSameAs(buildXml))
                    return;
            }

            cachedBuildXml[projectFilePath] = buildXml;

            EventRouter.Publish(
                new DteProjectChangedEvent(
                    projectFilePath, ProjectChangeSource.DirectAssignment, buildXml));
        }

        /// <summary>
        /// Internal tick event that only this class publishes and handles. It has no summary and
        /// suppresses dispatch logging, so the timer does not flood the log.
        /// </summary>
        private sealed class TriggerWatchPass : RoutedEvent
        {
            protected override string GetEventSummary()
            {
                return null;
            }

            public override bool LogDispatchMessages => false;
        }
    }
}
