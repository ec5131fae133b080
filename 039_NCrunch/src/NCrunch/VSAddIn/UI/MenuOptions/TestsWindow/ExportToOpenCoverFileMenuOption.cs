/*
 * Exports an OpenCover coverage file in two steps driven by events. Selecting the option queues
 * code on the engine that refuses to continue if any component has a failed build, and otherwise
 * publishes a request for the coverage report structure of the current snapshot components. The
 * constructor subscribes to the matching "structure is extracted" event, whose handler then runs
 * the inherited saveReport with a new OpenCoverReport, so the save dialog appears only after
 * extraction completes.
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
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class ExportToOpenCoverFileMenuOption : ReportExportMenuOption
    {
        public ExportToOpenCoverFileMenuOption()
        {
            // Subscribing here ties the second step to every
            // CoverageReportStructureIsExtractedEvent that this instance receives for its
            // lifetime.
            EventRouter.SubscribeTo<CoverageReportStructureIsExtractedEvent>(exportReport);
        }

        private void exportReport(CoverageReportStructureIsExtractedEvent obj)
        {
            // The event payload is not read; the dialog and the export request come from the
            // inherited saveReport.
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

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // The build check and the extraction request run inside the engine's queue instead of
            // in the click handler.
            EngineActionRequester.QueueCodeWithinEngine(() =>
                                                    {
                                                        // A single component with HasFailedBuild is enough
                                                        // to stop the export; the user then sees a
                                                        // notification and no dialog appears.
                                                        if (ServiceLocator.Get<IModelDataStore>().GetAllComponents().Any(c => c.HasFailedBuild))
                                                        {
                                                            EventRouter.Publish(new StandardNotificationEvent("Couldn't export OpenCover export, not all projects are built",
                                                                                                              false));
                                                            return;
                                                        }

                                                        // Passes the snapshot's components so the extracted
                                                        // structure covers the current snapshot.
                                                        EventRouter.Publish(new CoverageReportStructureNeedsToBeExtractedEvent(ServiceLocator.Get<ISnapshot>().SnapshotComponents));
                                                    });
        }

        protected override string GetCombinedOptionText()
        {
            return "Export";
        }
    }
}
