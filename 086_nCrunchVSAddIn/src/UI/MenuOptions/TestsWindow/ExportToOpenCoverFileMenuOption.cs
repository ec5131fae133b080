/*
 * OpenCover export entry that works in two steps. Selecting it queues engine work that requests a
 * coverage report only if at least one model component tracks coverage. The file is saved later,
 * when a CoverageReportStructureIsExtractedEvent arrives. The save does not happen inside
 * OptionSelected.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client;
using nCrunch.Client.Configuration.Planning;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.Reports;
using nCrunch.Client.Reports.HtmlReport;
using nCrunch.Client.Shared.Controls.PersistableSplitContainer;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.Extensions;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using nCrunch.VSAddIn.UI.MenuOptions.MainMenu.UnderCursor;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow;

public class ExportToOpenCoverFileMenuOption : ReportExportMenuOption
{
    public ExportToOpenCoverFileMenuOption()
    {
        // Subscribed in the constructor, so every instance saves an OpenCover report on each such
        // event, whichever code asked for the report.
        EventRouter.SubscribeTo<CoverageReportStructureIsExtractedEvent>(OnCoverageReportStructureIsExtracted);
    }

    private void OnCoverageReportStructureIsExtracted(CoverageReportStructureIsExtractedEvent doUnused)
    {
        // The event's contents are not read; its arrival alone triggers the save.
        saveReport(new OpenCoverReport());
    }

    protected override string GetOptionText()
    {
        return STR.OpenCover;
    }

    protected override int GetOptionImageIndex()
    {
        // -1 is used for the entry's own image index; the parent button's image comes from
        // GetCombinedOptionImageIndex.
        return -1;
    }

    protected override int GetCombinedOptionImageIndex()
    {
        return 19;
    }
        
    protected override void OptionSelected(object sender, EventArgs e)
    {
        EngineActionRequester.QueueCodeWithinEngine(() =>
        {
            // Runs inside the engine on the cached database. Where is lazy, so Any below stops at
            // the first component found tracking coverage.
            var components = Context.Cache.Database.Root.GetComponents<ModelComponent>().Where(c => c.IsTrackingCoverage);
                
            // With no coverage-tracking components, no report is requested and this click leads to
            // no save.
            if (components.Any())
                Context.RequestCoverageReport();
        });
    }

    protected override string GetCombinedOptionText()
    {
        // Matches the tooltip of the export placeholder button, STR.ExportResults.
        return STR.ExportResults;
    }
}
