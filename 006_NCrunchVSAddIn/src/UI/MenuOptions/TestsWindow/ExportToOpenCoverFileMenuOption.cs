/*
 * Exports coverage as an OpenCover file in two stages linked by events. Selecting the option
 * queues work inside the engine; that work stops with a notification if any component has a failed
 * build, and otherwise publishes a request to extract the coverage report structure for the
 * current snapshot's components. When a CoverageReportStructureIsExtractedEvent arrives, the
 * handler subscribed in the constructor writes an OpenCoverReport through saveReport.
 */
using System;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.Model.Notifier;
using nCrunch.Client.Reports;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.Core.Events;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    /// <summary>
    /// Category:Reporting
    /// Description:Export a file in the OpenCover results format to the disk.
    /// </summary>
    public class ExportToOpenCoverFileMenuOption : ReportExportMenuOption
    {
        public ExportToOpenCoverFileMenuOption()
        {
            // No subscription thread is given here, unlike the UI-thread subscriptions in the
            // engine modes option, and the handler saves on every such event it receives.
            EventRouter.SubscribeTo<CoverageReportStructureIsExtractedEvent>(exportReport);
        }

        private void exportReport(CoverageReportStructureIsExtractedEvent obj)
        {
            saveReport(new OpenCoverReport());
        }

        protected override string GetOptionText()
        {
            return "Export to OpenCover file";
        }

        protected override int GetOptionImageIndex()
        {
            return -1; 
        }

        protected override int GetCombinedOptionImageIndex()
        {
            return 19;
        }

        protected override void OptionSelected( object sender, EventArgs e )
        {
            // The build check and the snapshot read both run inside the engine rather than
            // directly in the click handler.
            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                var componentsDataStore = ServiceLocator.Get<IModelDataStore>();
                // A single failed build among all components blocks the export; for example, three
                // built projects and one failed one produce only the notification.
                bool anyFailingBuilds = componentsDataStore.GetAllComponents().Any(c => c.HasFailedBuild);
                if (anyFailingBuilds)
                {
                    EventRouter.Publish(new StandardNotificationEvent("Couldn't export OpenCover export, not all projects are built"));
                    return;
                }

                var relevantSnapshotFiles = ServiceLocator.Get<ISnapshot>().SnapshotComponents;
                // The export is not written here; it waits for the extraction event handled by
                // exportReport.
                EventRouter.Publish(new CoverageReportStructureNeedsToBeExtractedEvent(relevantSnapshotFiles));
            });
        }

        protected override string GetCombinedOptionText()
        {
            return "Export";
        }
    }
}
