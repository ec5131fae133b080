/*
 * Tracks a single coverage report structure extraction across component builds, driven entirely by
 * events subscribed in the constructor. A start event records the components to wait for and
 * resets the completed set. Each primary build completion then marks its component done if that
 * component is in the set. Once every wanted component is done, the flag drops and a completion
 * event is published. Adding or removing components aborts the run.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.Notifier;
using nCrunch.Client.Processing;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.Core.Events;

namespace nCrunch.Client.Model
{
    public class CoverageReportStructureExtractionMonitor
    {
        public bool IsExtracting { get; private set; }
        public string Progress => "( " + _completedComponents.Count + " / " + _componentsToExtractCoverageFor.Count + " )";

        private HashSet<ComponentUniqueName> _componentsToExtractCoverageFor;
        private HashSet<ComponentUniqueName> _completedComponents;

        public CoverageReportStructureExtractionMonitor()
        {
            EventRouter.SubscribeTo<CoverageReportStructureNeedsToBeExtractedEvent>(startCoverageReportExtraction);
            EventRouter.SubscribeTo<PrimaryBuildCompletedEvent>((e) => processBuildEvent(e.Component));
            EventRouter.SubscribeTo<ComponentsAddedEvent>((e) => stopExtraction());
            EventRouter.SubscribeTo<ComponentRemovedEvent>((e) => stopExtraction());

            IsExtracting = false;
        }

        private void processBuildEvent(SnapshotComponent snapshotComponent)
        {
            if (IsExtracting)
            {
                if (!_completedComponents.Contains(snapshotComponent.UniqueName) && _componentsToExtractCoverageFor.Contains(snapshotComponent.UniqueName))
                {
                    _completedComponents.Add(snapshotComponent.UniqueName);
                }
                
                if (_componentsToExtractCoverageFor.All(c => _completedComponents.Contains(c)))
                {
                    IsExtracting = false;
                    EventRouter.Publish(new CoverageReportStructureIsExtractedEvent());
                }    
            }
        }

        private void startCoverageReportExtraction(CoverageReportStructureNeedsToBeExtractedEvent e)
        {
            // A null or empty list leaves nothing to wait for, so this ends any run in progress
            // instead of starting one.
            if (e.SnapshotComponents == null || e.SnapshotComponents.Count == 0)
            {
                stopExtraction();
                return;
            }

            // Starting while already extracting replaces both sets, which discards the earlier
            // progress.
            _componentsToExtractCoverageFor = e.SnapshotComponents.Select(s => s.UniqueName).ToHashSet();
            _completedComponents = new HashSet<ComponentUniqueName>();

            IsExtracting = true;
            EventRouter.Publish(new StandardNotificationEvent("OpenCover report extraction started", false));
        }

        private void stopExtraction()
        {
            // The stopped notice is published only when a run was actually in progress.
            if (IsExtracting)
            {
                EventRouter.Publish(new StandardNotificationEvent("OpenCover report extraction stopped", false));
            }

            IsExtracting = false;
        }
    }
}
