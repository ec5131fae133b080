/*
 * Builds an HTML timeline report from an EventStore. After aggregating the events it writes a time
 * scale column, an engine load column with one cell per second, and one column per track of each
 * tracked grid node. Each task on a track becomes a div whose height follows its duration, and a
 * hover popup is written right after it. Filler tasks are not drawn; their length becomes the top
 * margin of the next drawn task. The generated body and two computed heights go into the
 * timelinetemplate resource. WriteReport gets the events from the registered data collector,
 * writes them as XML, and writes the HTML and the feather script only when ExportFor returns
 * non-empty text.
 */
#pragma warning disable RCS1090 // Add call to 'ConfigureAwait' (or vice versa).

using System;
using System.Globalization;
using System.Linq;
using System.Text;
using nCrunch.Client.Reports.HtmlReport.DataCollector;
using nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents;
using nCrunch.Client.Reports.HtmlReport.DataCollector.Model;
using nCrunch.Common;
using nCrunch.Common.IO;
#pragma warning disable 8618

namespace nCrunch.Client.Reports.HtmlReport;

/// <summary>
/// Exported as a directory named TimeLine that holds the XML dump, the HTML page and the icon
/// script.
/// </summary>
public class HtmlEventsExporter : IExportableReport
{
    private const string DateTimeFormat = "HH:mm:ss";
    private const string FailedTestColor = "#ff7f8c";
    private const string PassingTestColor = "#8cff7f";
    /// <summary>
    /// Namespace header lines count toward this limit as well as test lines; see renderTests.
    /// </summary>
    private const int MaximumLinesInTestPopup = 20;
    /// <summary>
    /// A time scale row covers 5 seconds, which is 80 pixels at PixelsPerSecond before the trim in
    /// calculateDivHeightForTime.
    /// </summary>
    private const int TimeBlockSize = 5; // Seconds
    private const int UtilisationBlockSize = 1; // Seconds
    private const int PixelsPerSecond = 16;
    private const int BarWidth = 18;
    /// <summary>
    /// NodePadding, TimeTrackWidth and UtilisationWidth only feed the container width in ExportFor;
    /// BarWidth is not read in this class.
    /// </summary>
    private const int NodePadding = 18;
    private const int TimeTrackWidth = 80;
    private const int UtilisationWidth = 55;

    /// <summary>
    /// Maps a utilisation percentage to an HTML colour for the load cells; one instance is reused
    /// for every cell.
    /// </summary>
    private readonly ColorPercentageGradient _colorPercentageGradient;

    private const string HoverText =
        "This represents the current load on the NCrunch core engine thread.  This thread is responsible for handling the execution " +
        "of most of NCrunch's internal code, so it's a useful way to know if the engine is having trouble keeping up with the demands " +
        "of reporting progress and orchestrating background test/build tasks. When the engine core becomes overloaded (~100% utilisation) " +
        "the NCrunch engine will not be able to orchestrate background test/build tasks effectively.";

    public string DefaultFileOrDirectoryName { get; } = "TimeLine";

    public ReportExportType ExportType { get; } = ReportExportType.Directory;

    public HtmlEventsExporter()
    {
        _colorPercentageGradient = new ColorPercentageGradient();
    }

    public string ExportFor(EventStore events)
    {
        // Aggregate has to run first, because Tasks, TrackedGridNodes and Timing are all read
        // afterwards.
        events.Aggregate();

        if (!events.Tasks.Any())
        {
            // An empty result tells WriteReport to skip the HTML and script files.
            return "";
        }

        var html = new StringBuilder();

        // These heights go into the template placeholders: a 5-second block gives 5*16-16+13 = 77
        // pixels and a 1-second block gives 13.
        var divHeightForTime = calculateDivHeightForTime(TimeBlockSize);
        var divHeightForUtilisation = calculateDivHeightForTime(UtilisationBlockSize);

        const int additional = 300;
        // Allows 23 pixels per track summed over all nodes. For example, two nodes with three
        // tracks in total give 69 + (2*18+30) + 55 + 80 + 300 = 570 pixels, and min-width keeps
        // the page at least full width.
        var barWidth = 23 * events.TrackedGridNodes.SelectMany(n => n.Tracks).Count();
        var nodePadding = NodePadding * events.TrackedGridNodes.Count() + 30;
        var containerWidth = barWidth + nodePadding + UtilisationWidth + TimeTrackWidth + additional;

        html.AppendLine($"<div id=\"container\" style=\"width: {containerWidth}px;min-width: 100%;\">");

        var numberOfUtilisationBlocks = calculateNumberOfTimeBlocks(events, UtilisationBlockSize);

        html.Append(renderTimeScale(calculateNumberOfTimeBlocks(events, TimeBlockSize), events.Timing.RunStart));

        // Rounds the load cell count up to a multiple of TimeBlockSize. For a 20-second run there
        // are 21 one-second blocks: the remainder is 1, so 4 cells are added for 25, matching the
        // 5 five-second blocks of the scale.
        var remainder = numberOfUtilisationBlocks % TimeBlockSize;
        var extraBlocks = remainder > 0 ? TimeBlockSize - remainder : 0;
        html.Append(renderUtilisation(numberOfUtilisationBlocks + extraBlocks, events, _colorPercentageGradient));

        foreach (var node in events.TrackedGridNodes)
        {
            html.AppendLine("   <div class=\"node\">");
            html.AppendLine("      <div class=\"gridnode\">" + node.Name + "</div>");
            html.AppendLine("       <div class=\"gridtracks\">");

            foreach (var track in node.Tracks)
            {
                html.AppendLine("           <div class=\"track\">");
                html.AppendLine($"              <div class=\"trackId\">{track.TrackIdentifier}</div>");

                // Holds the pixel gap left by a filler task until the next drawn task on this
                // track uses it as its top margin.
                var offset = 0d;

                foreach (var task in track.Tasks)
                {
                    // Zero-length tasks produce neither bar nor popup, and they leave any pending
                    // filler offset in place.
                    if (task.StartTime == task.EndTime)
                    {
                        continue;
                    }

                    var divHeight = calculateDivHeightForTime(task.TotalDurationInSeconds);

                    if (task is FillerAggregateTask)
                    {
                        // The offset is assigned, not added, so among consecutive fillers only the
                        // last one counts. A 2-second filler gives 2*16+1 = 33 pixels.
                        offset = task.TotalDurationInSeconds * PixelsPerSecond + 1;
                    }
                    else
                    {
                        // renderTask writes the bar and returns the task type that chooses the
                        // popup title; the popup is written right after its bar.
                        var taskType = renderTask(divHeight, offset, task, html);
                        renderPopup(taskType, html, task);
                        // Reset so the filler gap applies only to the first drawn task after it.
                        offset = 0;
                    }
                }

                html.AppendLine("           </div>");
            }

            html.AppendLine("       </div>");
            html.AppendLine("   </div>");
        }

        html.AppendLine("   </div>");
        html.AppendLine("</div>");

        // The invariant culture keeps a '.' decimal point in the heights. #BODY is replaced last,
        // so any placeholder text inside the body stays literal.
        return
            Resources.timelinetemplate.Replace("#DIVHEIGHTFORUTILISATION",
                                               divHeightForUtilisation.ToString(CultureInfo.InvariantCulture)).Replace("#DIVHEIGHTFORTIME",
                                                divHeightForTime.ToString(CultureInfo.InvariantCulture)).Replace("#BODY", html.ToString());
    }

    /// <summary>
    /// Writes one row per time block. The row text is the elapsed offset of the block start, and
    /// the label is the wall-clock time at its end; for t = 0 that is 00:00:00 and RunStart plus 5
    /// seconds.
    /// </summary>
    private static string renderTimeScale(double numberOfTimeBlocks, DateTime startTime)
    {
        var html = new StringBuilder();

        html.AppendLine("   <div class=\"node\">");
        html.AppendLine("       <div class=\"gridnode\" style=\"text-align: right; padding-right: 3px\">&nbsp;</div>");
        html.AppendLine("       <div class=\"tracks\">");
        html.AppendLine("           <div class=\"track\">");
        html.AppendLine("               <div class=\"trackId\" style=\"text-align: right; padding-right: 3px\">&nbsp;</div>");

        for (var t = 0; t < numberOfTimeBlocks; ++t)
        {
            html.AppendLine("               <div class=\"timeTrack\">" + TimeSpan.FromSeconds(t * TimeBlockSize));
            html.AppendLine("                  <div class=\"time\" style=\"padding-top: 50px\">" +
                            startTime.AddSeconds((t * TimeBlockSize) + TimeBlockSize).ToString(DateTimeFormat) + "</div>");
            html.AppendLine("               </div>");
        }

        html.AppendLine("           </div>");
        html.AppendLine("       </div>");
        html.AppendLine("   </div>");

        return html.ToString();
    }

    /// <summary>
    /// Writes one load cell per second from RunStart. Each cell averages utilisation over the
    /// half-open second, is coloured by the gradient, and is followed by a hover text with the raw
    /// value.
    /// </summary>
    private static string renderUtilisation(double numberOfTimeBlocks, EventStore events, ColorPercentageGradient gradient)
    {
        var html = new StringBuilder();

        html.AppendLine("   <div class=\"node\" style=\"padding-left: 2px;\">");
        html.AppendLine("       <div class=\"gridnode\">&nbsp;</div>");
        html.AppendLine("       <div class=\"tracks\">");
        html.AppendLine("           <div class=\"track\">");
        html.AppendLine("               <div class=\"trackId\" style=\"text-align: center; padding-left: 0px;\">");
        html.AppendLine("                  <div class=\"load\">Load</div>");
        html.AppendLine("                  <div class=\"loadHover\">" + HoverText + "</div>");
        html.AppendLine("               </div>");

        var startTime = events.Timing.RunStart;
        for (var t = 0; t < numberOfTimeBlocks; ++t)
        {
            // The start moves forward one second per cell, so the padded cells past the end of the
            // run still query storage for their seconds.
            var start = startTime.AddSeconds(t);
            var end = start.AddSeconds(UtilisationBlockSize);

            var utilisation = events.Storage.AverageUtilisationBetween(start, end);
            var color = gradient.GetHtmlColorFor(utilisation);

            html.AppendLine("               <div class=\"utilisation\" style=\"background-color: " + color + "\"></div>");
            html.AppendLine($"               <div class=\"utilisationHover\">Engine core load {utilisation}%</div>");
        }

        html.AppendLine("           </div>");
        html.AppendLine("       </div>");
        html.AppendLine("   </div>");

        return html.ToString();
    }

    /// <summary>
    /// "##.000" drops the leading zero for heights below 1 (0 prints as ".000"), while the margin
    /// always has one. The style ends with ';' so test tasks can append a background colour.
    /// </summary>
    private static ProcessingTaskType renderTask(double divHeight, double offSet, AggregateTaskBase task, StringBuilder html)
    {
        var style = string.Format(CultureInfo.InvariantCulture,
                                  "height: {0:##.000}px; margin-top: {1:0.000}px;",
                                  divHeight,
                                  offSet);

        // Aborted and failed states are checked before the type switch, so an aborted or failed
        // test task gets the plain aborted or failed bar with no pass/fail colour or padlock.
        if (task is AggregateTask { State: AggregateTaskState.Aborted } abortedTask)
        {
            html.AppendLine("              <div class=\"abortedTask\" style=\"" + style + "\"></div>");

            return abortedTask.Type;
        }

        if (task is AggregateTask { State: AggregateTaskState.Failed } failedTask)
        {
            html.AppendLine("              <div class=\"failedTask\" style=\"" + style + "\"></div>");
            return failedTask.Type;
        }

        switch (task)
        {
            case AggregateTestTask testTask:
            {
                // A single failing test turns the whole bar to the failure colour.
                var taskColor = testTask.Tests.HasFailingTest ? FailedTestColor : PassingTestColor;

                var padlock = "";
                // Only one icon is shown, in this order of precedence: serial resource, then
                // exclusive resources, then inclusive ones.
                if (testTask.Tests.Any(t => t.HasSerialResource))
                {
                    padlock = "<div class=\"serialPadlock\"><i data-feather=\"lock\"></i></div>";
                }
                else if (testTask.Tests.Any(t => t.ExclusivelyUsesResourcesWithOutTestRunner.Any()))
                {
                    padlock = "<div class=\"exclusivePadlock\"><i data-feather=\"lock\"></i></div>";
                }
                else if (testTask.Tests.Any(t => t.InclusivelyUsesResourcesWithOutTestRunner.Any()))
                {
                    padlock = "<div class=\"inclusivePadlock\"><i data-feather=\"unlock\"></i></div>";
                }

                html.AppendLine(string.Format("              <div class=\"{0}\" style=\"{1}background-color: {2};\">{3}</div>",
                                              testTask.Type,
                                              style,
                                              taskColor,
                                              padlock));
                return testTask.Type;
            }
            // Cases are matched top to bottom, so a task matching an earlier case never reaches
            // the general AggregateTask case below.
            case AggregateEngineInitialisationTask initialisationTask:
                html.AppendLine("              <div class=\"LocalBuildTask\" style=\"" + style + "\"></div>");
                return initialisationTask.GetType().GetProcessingTaskType();
            case GridNodeInitialisationTask initialisationTask:
                html.AppendLine("              <div class=\"gridinitialisation\" style=\"" + style + "\"></div>");
                return initialisationTask.GetType().GetProcessingTaskType();
            case AggregateTask aggregateTask:
                html.AppendLine($"              <div class=\"{aggregateTask.Type}\" style=\"{style}\"></div>");
                return aggregateTask.Type;
            case GridNodeDisconnectedTask:
                html.AppendLine("              <div class=\"gridconnection\" style=\"" + style + "\"></div>");
                return typeof(GridNodeDisconnectedTask).GetProcessingTaskType();
            case AggregateOtherTask:
                html.AppendLine("              <div class=\"othertask\" style=\"" + style + "\"></div>");
                return typeof(AggregateOtherTask).GetProcessingTaskType();
            // No bar is written here, but the caller still writes a popup, titled "Unknown task"
            // unless the returned type matches a known one.
            default:
                return typeof(AggregateTaskBase).GetProcessingTaskType();
        }
    }

    /// <summary>
    /// Picks a title from the task type, writes the type-specific body, then adds attempt and
    /// failure notes, the duration, and the start and end times.
    /// </summary>
    private static void renderPopup(ProcessingTaskType taskType, StringBuilder html, AggregateTaskBase task)
    {
        string popupTitle;
        switch (taskType)
        {
            case ProcessingTaskType.LocalAnalysisTask:
                popupTitle = "Analysis";
                break;
            case ProcessingTaskType.LocalBuildTask:
                popupTitle = "Build";
                break;
            case ProcessingTaskType.LocalTestExecutionTask:
                popupTitle = "Test";
                break;
            case ProcessingTaskType.AggregateOtherTask:
                popupTitle = "Other task for";
                break;
            case ProcessingTaskType.AggregateEngineInitialisationTask:
                popupTitle = "Initialise engine and load projects";
                break;
            case ProcessingTaskType.GridNodeInitialisationTask:
                popupTitle = "Grid node synchronisation";
                break;
            default:
                popupTitle = "Unknown task";
                break;
        }

        html.AppendLine("              <div class=\"hover\">");

        switch (task)
        {
            case AggregateTestTask testTask:
                writeField(html, $"{popupTitle}: {testTask.ComponentDteName}", "component");

                // The resource section is opened when any test lists resources at all. The headers
                // inside test the serial flag and the WithOutTestRunner lists, so the section can
                // end up holding only the serial header, or nothing.
                if (testTask.Tests.Any(t => t?.ExclusivelyUsesResources?.Any() == true || t?.InclusivelyUsesResources?.Any() == true))
                {
                    html.AppendLine("                  <div class=\"usessection\">");
                    if (testTask.Tests.Any(t => t.HasSerialResource))
                    {
                        html.AppendLine("<div class=\"usesHeader\"><div class=\"serialPadlock\"><i data-feather=\"lock\"></i> Tests are run in serial</div></div>");
                    }

                    if (testTask.Tests.Any(t => t.ExclusivelyUsesResourcesWithOutTestRunner.Any()))
                    {
                        html.AppendLine("<div class=\"usesHeader\">Exclusively uses resources:</div>");
                        // Distinct lists a resource shared by several tests only once.
                        foreach (var usesResource in testTask.Tests.SelectMany(t => t.ExclusivelyUsesResourcesWithOutTestRunner)?.Distinct())
                        {
                            html.AppendLine("                   <div class=\"exclusivelyuses\"><i data-feather=\"lock\"></i> " +
                                            usesResource + "</div>");
                        }
                    }

                    if (testTask.Tests.Any(t => t.InclusivelyUsesResourcesWithOutTestRunner.Any()))
                    {
                        html.AppendLine("<div class=\"usesHeader\">Inclusively uses resources:</div>");
                        foreach (var usesResource in testTask.Tests.SelectMany(t => t.InclusivelyUsesResourcesWithOutTestRunner)?.Distinct())
                        {
                            html.AppendLine("                   <div class=\"exclusivelyuses\"><i data-feather=\"unlock\"></i> " +
                                            usesResource + "</div>");
                        }
                    }

                    html.AppendLine("                  </div>");
                }

                html.AppendLine("                  <div class=\"testsection\">");
                renderTests(html, testTask);
                html.AppendLine("                  </div>");
                break;

            case GridNodeDisconnectedTask gridDisconnect:
                writeField(html, $"{gridDisconnect.GridNode} disconnected", "component");
                break;

            case AggregateEngineInitialisationTask:
                writeField(html, popupTitle ?? "", "component");
                break;

            case AggregateOtherTask otherTask:
                writeField(html, $"{popupTitle}: {otherTask.RemoteAddressHostOrIp}", "component");
                break;

            case GridNodeInitialisationTask nodeTask:
                writeField(html, popupTitle ?? "", "component");
                break;

            case AggregateTask aggregateTask:
                writeField(html, $"{popupTitle}: {aggregateTask.ComponentDteName}", "component");
                break;
        }

        // Shown when the task was aborted or retried. Attempt 3 and not aborted gives "3
        // attempts"; aborted on the first try gives "1 failed attempt".
        if (task is AggregateTask attemptedTask && (attemptedTask.State == AggregateTaskState.Aborted || attemptedTask.Attempt > 1))
        {
            html.AppendLine(
                $"                  <div class=\"time\"><div style=\"display:inline;color: red;\">{task.Attempt} {((task.State == AggregateTaskState.Aborted) ? "failed " : "")}attempt{((task.Attempt > 1) ? "s" : "")} <i data-feather=\"alert-circle\"></i></div></div>");
        }

        if (task is AggregateTask { State: AggregateTaskState.Failed })
        {
            html.AppendLine(
                "                  <div class=\"time\"><div style=\"display:inline;color: red;\">failed</div> <i data-feather=\"x\"></i></div>");
        }

        // The duration keeps at most one decimal, so 12.34 seconds shows as "12.3".
        html.AppendLine(
            $"                  <div class=\"time\"><div style=\"display:inline;\">{(task.EndTime - task.StartTime).TotalSeconds:0.#}</div> <i data-feather=\"watch\"></i></div>");
        html.AppendLine("                  <div class=\"time\"><div style=\"display:inline;\">" + task.StartTime.ToString(DateTimeFormat) +
                        "</div> <i data-feather=\"arrow-right-circle\"></i></div>");
        html.AppendLine("                  <div class=\"time\"><div style=\"display:inline;\">" + task.EndTime.ToString(DateTimeFormat) +
                        "</div> <i data-feather=\"arrow-left-circle\"></i></div>");

        html.AppendLine("              </div>");
    }

    /// <summary>
    /// Groups tests by namespace and lists failing tests first, since false sorts before true. The
    /// cap is checked before each test, so a popup can reach 21 lines. A namespace header written
    /// when the count is already 20 brings it to 21 and is shown with no tests under it.
    /// </summary>
    private static void renderTests(StringBuilder html, AggregateTestTask aggregateTestTask)
    {
        var totalLinesOnPopUp = 0;
        var totalTestsRendered = 0;
        foreach (var namespaceGroup in aggregateTestTask.Tests.GroupBy(t => t.Namespace))
        {
            html.AppendLine("                   <div class=\"namespace\"><div style=\"display:inline;\"> " + namespaceGroup.Key + "</div></div>");
            totalLinesOnPopUp++;
            foreach (var test in namespaceGroup.OrderBy(t => t.IsPassing))
            {
                if (totalLinesOnPopUp > MaximumLinesInTestPopup)
                {
                    break;
                }

                var passing = test.IsPassing;
                var resultClass = passing ? "passingtest" : "failingtest";
                var resultIcon = passing ? "<i data-feather=\"check\"></i>" : "<i data-feather=\"x\"></i>";
                var testName = test.Name;
                // A name ending in '.' gets '*' appended.
                if (testName.EndsWith("."))
                {
                    testName = testName + "*";
                }

                html.AppendLine("                   <div class=\"" + resultClass + "\"><div style=\"display:inline;margin-left: 10px;\">" +
                                resultIcon + " " + htmlFormat(testName) + "</div></div>");
                totalLinesOnPopUp++;
                totalTestsRendered++;
            }

            if (totalLinesOnPopUp > MaximumLinesInTestPopup)
            {
                break;
            }
        }

        // The note appears only when the cap was passed and at least one test was left out, for
        // example "Not all tests are shown (20/35)".
        if (totalLinesOnPopUp > MaximumLinesInTestPopup && totalTestsRendered < aggregateTestTask.Tests.Count())
        {
            html.AppendLine($"<div class=\"notalltests\">Not all tests are shown ({totalTestsRendered}/{aggregateTestTask.Tests.Count()})</div>");
        }
    }

    /// <summary>
    /// Only test names pass through this: '&lt;' and '&gt;' become "&amp;lt" and "&amp;gt", and
    /// each newline gets a &lt;br&gt; after it.
    /// </summary>
    private static string htmlFormat(string str) => str.Replace("<", "&lt").Replace(">", "&gt").Replace("\n", "\n<br>");

    /// <summary>
    /// Writes the task id taken from the first base task event, then every event ordered by
    /// collection time with round-trip "O" timestamps. Task events also show their state and task
    /// type.
    /// </summary>
    private static void renderEventsInPopup(StringBuilder html, AggregateTaskBase task)
    {
        html.AppendLine("<div class=\"events\">");
        if (task is AggregateTask aggregateTask)
        {
            html.AppendLine(
                $"<div class=\"event\">ID: {aggregateTask.Events.OfType<CollectedBaseTaskEvent>().FirstOrDefault()?.TaskId}</div>");
            foreach (var evt in aggregateTask.Events.OrderBy(e => e.CollectedOn))
            {
                if (evt is CollectedTaskEvent taskEvent)
                {
                    html.AppendLine(
                        $"<div class=\"event\">{evt.CollectedOn:O} - {evt.GetType().Name} - {taskEvent.State} - {taskEvent.TaskType}</div>");
                }
                else
                {
                    html.AppendLine($"<div class=\"event\">{evt.CollectedOn:O} - {evt.GetType().Name}</div>");
                }
            }
        }

        html.AppendLine("</div>");
    }

    /// <summary>
    /// Adds one block beyond the rounded-up quotient; a 20-second run with 5-second blocks gives 4
    /// + 1 = 5.
    /// </summary>
    private static double calculateNumberOfTimeBlocks(EventStore events, int timeBlockSize)
        => Math.Ceiling((double)(events.Timing.TotalDurationInSeconds / timeBlockSize)) + 1;

    /// <summary>
    /// Computes 16 pixels per second minus 3, so a 1-second task is 13 pixels high. Durations under
    /// 0.1875 seconds clamp to 0.
    /// </summary>
    private static double calculateDivHeightForTime(double totalSeconds) => Math.Max((totalSeconds * PixelsPerSecond) - PixelsPerSecond + 13, 0);

    private static void writeField(StringBuilder html, string fieldText, string className)
    {
        html.AppendLine("                  <div class=\"" + className + "\">" + fieldText + "</div>");
    }

    public void WriteReport(DiskPath resultsOutputFileOrDir, bool includeTestProjects)
    {
        // Without a registered data collector nothing is written, not even the XML.
        if (!ServiceLocator.Instance.Contains<IDataCollector>())
        {
            return;
        }

        var events = ServiceLocator.Get<IDataCollector>().Events;

        var outputDirectory = DirectoryPath.FromAbsolutePath(resultsOutputFileOrDir.AbsolutePath);

        // The XML dump is written before ExportFor runs, so it exists even when there are no tasks
        // and no HTML is produced.
        outputDirectory.GetFile(@"TimeLineEvents.xml", false).WriteContent(events.StoreAsXml(), Encoding.UTF8, false);

        var html = ExportFor(events);
        if (!html.IsEmptyOrNull()) //In case there are no events to export we just don't write a report. Saves unnecessary file creation
        {
            outputDirectory.GetFile(@"TimeLine.html", false).WriteContent(html, Encoding.UTF8, false);
            // The page uses data-feather icons, so the script is written next to it, and only when
            // the HTML is written.
            outputDirectory.GetFile(@"feather.min.js", false).WriteContent(Resources.feather_min, null, false);
        }
    }
}
