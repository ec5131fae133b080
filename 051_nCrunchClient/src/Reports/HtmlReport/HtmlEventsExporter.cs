/*
 * Builds an HTML timeline of engine activity from an EventStore and writes it, with supporting
 * files, into an output directory. WriteReport fetches the store from the service locator, saves
 * it as XML, then calls ExportFor, which lays out a time scale, a per-second load column and one
 * lane per grid-node track. Each task becomes a div whose height follows its duration and whose
 * top margin carries the idle time before it. renderTask draws the block and returns a
 * ProcessingTaskType, which renderPopup uses to label the hover panel written straight after it;
 * renderTests fills that panel for test tasks. The body and two computed row heights are then
 * substituted into an embedded template.
 */
using System;
using System.Linq;
using System.Text;
using nCrunch.Client.Reports.HtmlReport.DataCollector;
using nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents;
using nCrunch.Client.Reports.HtmlReport.DataCollector.Model;
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.Client.Reports.HtmlReport
{
    /// <summary>
    /// Exported as a directory report: WriteReport treats its target path as a folder and writes
    /// the XML, HTML and icon script files into it.
    /// </summary>
    public class HtmlEventsExporter : IExportableReport
    {
        /// <summary>
        /// 24-hour clock format used for the time-scale labels and for the start and end times in
        /// popups.
        /// </summary>
        private const string DateTimeFormat = "HH:mm:ss";

        /// <summary>
        /// Test blocks get the failing colour if any test in the task fails, otherwise the passing
        /// colour.
        /// </summary>
        private const string FailedTestColor = "#ff7f8c";
        private const string PassingTestColor = "#8cff7f";

        /// <summary>
        /// Counted by renderTests with namespace headers included; because the check happens before
        /// each test line is written, up to 21 lines can appear.
        /// </summary>
        private const int MaximumLinesInTestPopup = 20;

        /// <summary>
        /// Shown when hovering over the Load heading of the utilisation column.
        /// </summary>
        private const string HoverText = "This represents the current load on the NCrunch core engine thread.  This thread is responsible for handling the execution of most of NCrunch's internal code, " +
                                         "so it's a useful way to know if the engine is having trouble keeping up with the demands of reporting progress and orchestrating background test/build tasks. " +
                                         "When the engine core becomes overloaded (~100% utilisation) the NCrunch engine will not be able to orchestrate background test/build tasks effectively.";

        /// <summary>
        /// Seconds covered by one time-scale row, while each utilisation cell covers one second.
        /// </summary>
        private const int TimeBlockSize = 5;
        private const int UtilisationBlockSize = 1;

        /// <summary>
        /// Vertical scale shared by task heights, row heights and filler offsets: one second of
        /// duration is 16 px.
        /// </summary>
        private const int PixelsPerSecond = 16;

        private const int BarWidth = 18;
        /// <summary>
        /// NodePadding, TimeTrackWidth and UtilisationWidth only feed the container width computed
        /// in ExportFor.
        /// </summary>
        private const int NodePadding = 18;
        private const int TimeTrackWidth = 80;
        private const int UtilisationWidth = 55;

        /// <summary>
        /// Maps an average utilisation percentage to an HTML colour; created once here and reused
        /// by every export.
        /// </summary>
        private readonly ColorPercentageGradient _colorPercentageGradient;

        public string DefaultFileOrDirectoryName { get; } = "TimeLine";

        public ReportExportType ExportType { get; } = ReportExportType.Directory;

        public HtmlEventsExporter ()
        {
            _colorPercentageGradient = new ColorPercentageGradient();
        }

        /// <summary>
        /// Returns the full timeline page, or an empty string when the store holds no tasks.
        /// </summary>
        public string ExportFor(EventStore events)
        {
            // Aggregation runs before anything is read from the store.
            events.Aggregate();
            
            // WriteReport checks for this empty result and then writes neither the HTML page nor
            // the icon script.
            if(!events.Tasks.Any())
                return "";

            var html = new StringBuilder();

            // Worked values: a 5 s row is 5*16-16+13 = 77 px, and a 1 s utilisation row is
            // 16-16+13 = 13 px.
            double divHeightForTime = calculateDivHeightForTime(TimeBlockSize);
            double divHeightForUtilisation = calculateDivHeightForTime(UtilisationBlockSize);
            
            // Each track lane is given 23 px, counted across the tracks of every tracked node.
            int widthOfLanes = 23*events.TrackedGridNodes.SelectMany(n=>n.Tracks).Count();
            int gridNodeNameWidth = NodePadding * events.TrackedGridNodes.Count() + 30;

            // Example: 2 nodes with 3 tracks in total give 69 + (36+30) + 55 + 80 + 300 = 570 px.
            int overallWidth = widthOfLanes + gridNodeNameWidth + UtilisationWidth + TimeTrackWidth + 300;

            html.AppendLine($"<div id=\"container\" style=\"width: {overallWidth}px;min-width: 100%;\">");

            // Counted in one-second blocks, so this is the number of utilisation cells before
            // padding.
            double numberOfTimeBlocks = calculateNumberOfTimeBlocks(events, UtilisationBlockSize);
            html.Append(renderTimeScale(calculateNumberOfTimeBlocks(events, TimeBlockSize), events.Timing.RunStart));

            // Pads the utilisation cells up to a multiple of TimeBlockSize: a 12 s run gives 13
            // cells, 13 % 5 = 3, so 2 more are added for 15 in total.
            double timeBlocksOverlap = numberOfTimeBlocks % TimeBlockSize;
            double extraTimeblocksNeeded = timeBlocksOverlap > 0 ? TimeBlockSize - timeBlocksOverlap : 0;
            html.Append(
                renderUtilisation(numberOfTimeBlocks+extraTimeblocksNeeded, events, _colorPercentageGradient));

            // One column group per grid node, and inside it one lane per track, with tasks stacked
            // in track order.
            foreach (var gridNode in events.TrackedGridNodes)
            {
                html.AppendLine("   <div class=\"node\">");
                html.AppendLine("      <div class=\"gridnode\">" + gridNode.Name + "</div>");
                html.AppendLine("       <div class=\"gridtracks\">");
                foreach (var track in gridNode.Tracks)
                {
                    html.AppendLine("           <div class=\"track\">");
                    html.AppendLine($"              <div class=\"trackId\">{track.TrackIdentifier}</div>");
                    // Pending top margin left by a preceding filler task, applied to the next
                    // drawn block.
                    double fill = 0;
                    foreach (var aggregateTask in track.Tasks)
                    {
                        // Zero-length tasks get no block and no popup, and they leave any pending
                        // fill in place for the next task.
                        if(aggregateTask.StartTime == aggregateTask.EndTime)
                            continue;

                        // Example: a 3 s task gets 3*16-16+13 = 45 px.
                        double divHeight = calculateDivHeightForTime(aggregateTask.TotalDurationInSeconds);
                        if (aggregateTask is FillerAggregateTask)
                        {
                            // Fillers write no markup; their duration becomes the next block's
                            // margin, e.g. 2 s gives 33 px. A later filler overwrites the pending
                            // value instead of adding to it.
                            fill = aggregateTask.TotalDurationInSeconds*PixelsPerSecond + 1;
                            continue;
                        }
                        // renderTask must come first, because the popup label depends on the type
                        // it returns and the popup div must follow the block in the markup.
                        var taskType = renderTask(divHeight, fill, aggregateTask, html);
                        renderPopup(taskType, html, aggregateTask);

                        // Cleared so the offset applies only to the block directly after the
                        // filler.
                        fill = 0;
                    }
                    html.AppendLine("           </div>");
                }

                html.AppendLine("       </div>");
                html.AppendLine("   </div>");
            }


            html.AppendLine("   </div>");
            html.AppendLine("</div>");

            // The body is substituted last, so placeholder text appearing inside task or test
            // names is left untouched. Invariant culture keeps a dot as the decimal separator in
            // the CSS values.
            return Resources.timelinetemplate
                .Replace("#DIVHEIGHTFORUTILISATION", divHeightForUtilisation.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Replace("#DIVHEIGHTFORTIME", divHeightForTime.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Replace("#BODY", html.ToString());
        }

        /// <summary>
        /// Writes one row per five-second block, showing elapsed time and the wall-clock time at
        /// the row's end; the count comes from calculateNumberOfTimeBlocks with TimeBlockSize.
        /// </summary>
        private static string renderTimeScale(double numberOfTimeBlocks, DateTime startTime)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("   <div class=\"node\">");
            stringBuilder.AppendLine("       <div class=\"gridnode\" style=\"text-align: right; padding-right: 3px\">&nbsp;</div>");
            stringBuilder.AppendLine("       <div class=\"tracks\">");
            stringBuilder.AppendLine("           <div class=\"track\">");
            stringBuilder.AppendLine("               <div class=\"trackId\" style=\"text-align: right; padding-right: 3px\">&nbsp;</div>");
            for (int i = 0; i < numberOfTimeBlocks; i++)
            {
                // Elapsed offset at the block's start, e.g. i = 2 gives 00:00:10.
                stringBuilder.AppendLine("               <div class=\"timeTrack\">"+new TimeSpan(0, 0, 0,i*TimeBlockSize).ToString());
                // Clock time at the block's end, e.g. a run starting at 10:00:00 with i = 2 shows
                // 10:00:15.
                stringBuilder.AppendLine("                  <div class=\"time\" style=\"padding-top: 50px\">" + startTime.AddSeconds(i * TimeBlockSize + TimeBlockSize).ToString(DateTimeFormat) + "</div>");
                stringBuilder.AppendLine("               </div>");
            }
            stringBuilder.AppendLine("           </div>");
            stringBuilder.AppendLine("       </div>");
            stringBuilder.AppendLine("   </div>");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Writes the Load heading and then one coloured cell plus a hover text per one-second
        /// block, starting at the run start.
        /// </summary>
        private static string renderUtilisation(double numberOfTimeBlocks, EventStore events, ColorPercentageGradient gradient)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("   <div class=\"node\" style=\"padding-left: 2px;\">");

            stringBuilder.AppendLine("       <div class=\"gridnode\">&nbsp;</div>");
            stringBuilder.AppendLine("       <div class=\"tracks\">");
            stringBuilder.AppendLine("           <div class=\"track\">");
            stringBuilder.AppendLine("               <div class=\"trackId\" style=\"text-align: center; padding-left: 0px;\">");
            stringBuilder.AppendLine("                  <div class=\"load\">Load</div>");
            stringBuilder.AppendLine($"                  <div class=\"loadHover\">{HoverText}</div>");
            stringBuilder.AppendLine("               </div>");

            var runStart = events.Timing.RunStart;
            for (int i = 0; i < numberOfTimeBlocks; i++)
            {
                // Offsets by i seconds, which matches block i while UtilisationBlockSize is 1.
                var startTime = runStart.AddSeconds(i);
                var endTime = startTime.AddSeconds(UtilisationBlockSize);
                // Averages the stored utilisation over this cell's window; the colour and the
                // hover text both come from this value.
                var averageUtilisationBetween = events.Storage.AverageUtilisationBetween(startTime, endTime);
                string htmlColorFor = gradient.GetHtmlColorFor(averageUtilisationBetween);
                stringBuilder.AppendLine("               <div class=\"utilisation\" style=\"background-color: " + htmlColorFor + "\"></div>");
                // The percentage is printed with default formatting.
                stringBuilder.AppendLine($"               <div class=\"utilisationHover\">Engine core load {averageUtilisationBetween}%</div>");
            }
            stringBuilder.AppendLine("           </div>");
            stringBuilder.AppendLine("       </div>");

            stringBuilder.AppendLine("   </div>");


            return stringBuilder.ToString();
        }

        /// <summary>
        /// Appends the block div for one task and returns its ProcessingTaskType. The branch order
        /// decides the CSS class when a task matches several patterns.
        /// </summary>
        private static ProcessingTaskType renderTask(double divHeight, double offSet, AggregateTaskBase task, StringBuilder html)
        {
            // With the ##.000 format, 45 is written as "45.000" and 0.5 as ".500"; the offset
            // always keeps its leading digit.
            string style = string.Format(System.Globalization.CultureInfo.InvariantCulture, "height: {0:##.000}px; margin-top: {1:0.000}px;", divHeight, offSet);

            // Aborted and failed checks come first, so any AggregateTask-derived task in those
            // states gets that styling before the more specific branches are tried.
            if (task is AggregateTask abortedTask && abortedTask.State == AggregateTaskState.Aborted)
            {
                html.AppendLine($"              <div class=\"abortedTask\" style=\"{style}\"></div>");
                return abortedTask.Type;
            }
            else if (task is AggregateTask failedTask && failedTask.State == AggregateTaskState.Failed)
            {
                html.AppendLine($"              <div class=\"failedTask\" style=\"{style}\"></div>");
                return failedTask.Type;
            }
            else if (task is AggregateTestTask testTask)
            {
                // A single failing test gives the whole block the failing colour.
                var color = testTask.Tests.HasFailingTest ? FailedTestColor : PassingTestColor;
                var padlock = "";
                // Only one marker is shown, with serial resources taking priority over exclusive
                // ones and exclusive over inclusive.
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
                // The CSS class is the task's Type value, so each test task type is styled by the
                // template.
                html.AppendLine($"              <div class=\"{testTask.Type}\" style=\"{style}background-color: {color};\">{padlock}</div>");
                return testTask.Type;
            }
            else if (task is AggregateEngineInitialisationTask engineInitialisationTask)
            {
                // Engine initialisation reuses the build block styling, while its type comes from
                // the runtime type via GetProcessingTaskType.
                html.AppendLine($"              <div class=\"LocalBuildTask\" style=\"{style}\"></div>");
                return engineInitialisationTask.GetType().GetProcessingTaskType();
            }
            else if (task is GridNodeInitialisationTask nodeInitialisationTask)
            {
                html.AppendLine($"              <div class=\"gridinitialisation\" style=\"{style}\"></div>");
                return nodeInitialisationTask.GetType().GetProcessingTaskType();
            }
            else if (task is AggregateTask aggregateTask)
            {
                html.AppendLine($"              <div class=\"{aggregateTask.Type}\" style=\"{style}\"></div>");
                return aggregateTask.Type;
            }
            else if (task is GridNodeDisconnectedTask)
            {
                html.AppendLine($"              <div class=\"gridconnection\" style=\"{style}\"></div>");
                return typeof (GridNodeDisconnectedTask).GetProcessingTaskType();
            }
            else if (task is AggregateOtherTask)
            {
                html.AppendLine($"              <div class=\"othertask\" style=\"{style}\"></div>");
                return typeof (AggregateOtherTask).GetProcessingTaskType();
            }
            // An unmatched task gets no block markup, yet ExportFor still writes a popup for it.
            return typeof(AggregateTaskBase).GetProcessingTaskType();
        }

        /// <summary>
        /// Writes the hover panel for a task: a label taken from taskType, type-specific details,
        /// retry and failure notes, then duration and start and end times.
        /// </summary>
        private static void renderPopup(ProcessingTaskType taskType, StringBuilder html, AggregateTaskBase task)
        {
            string taskName;
            // Types not listed here fall back to "Unknown task".
            switch (taskType)
            {
                case ProcessingTaskType.LocalAnalysisTask:
                    taskName = "Analysis";
                    break;
                case ProcessingTaskType.LocalBuildTask:
                    taskName = "Build";
                    break;
                case ProcessingTaskType.LocalTestExecutionTask:
                    taskName = "Test";
                    break;
                case ProcessingTaskType.AggregateOtherTask:
                    taskName = "Other task for";
                    break;
                case ProcessingTaskType.AggregateEngineInitialisationTask:
                    taskName = "Initialise engine and load projects";
                    break;
                case ProcessingTaskType.GridNodeInitialisationTask:
                    taskName = "Grid node synchronisation";
                    break;
                default:
                    taskName = "Unknown task";
                    break;
            }

            html.AppendLine("              <div class=\"hover\">");

            // Details are chosen by runtime type, and the general AggregateTask case is tested
            // last.
            if (task is AggregateTestTask aggregateTestTask)
            {
                writeField(html, taskName + ": " + aggregateTestTask.ComponentDteName, "component");
                
                // The section opens when any test lists resources in either full list, with null
                // treated as empty. The entries below come from the WithOutTestRunner lists, so
                // the section can end up holding only the serial header.
                if (aggregateTestTask.Tests.Any(t=> ( t.ExclusivelyUsesResources ?? Array.Empty<string>()).Any() || (t.InclusivelyUsesResources ?? Array.Empty<string>()).Any()))
                {
                    html.AppendLine("                  <div class=\"usessection\">");
                    if (aggregateTestTask.Tests.Any(t=> t.HasSerialResource))
                    {
                        html.AppendLine("<div class=\"usesHeader\"><div class=\"serialPadlock\"><i data-feather=\"lock\"></i> Tests are run in serial</div></div>");
                    }
                    if (aggregateTestTask.Tests.Any(t => t.ExclusivelyUsesResourcesWithOutTestRunner.Any()))
                    {
                        html.AppendLine("<div class=\"usesHeader\">Exclusively uses resources:</div>");
                        // Distinct collapses resources shared by several tests into a single
                        // entry.
                        foreach (var resource in aggregateTestTask.Tests.SelectMany(t => t.ExclusivelyUsesResourcesWithOutTestRunner).Distinct())
                        {
                            html.AppendLine("                   <div class=\"exclusivelyuses\"><i data-feather=\"lock\"></i> " + resource + "</div>");
                        }
                    }
                    if (aggregateTestTask.Tests.Any(t => t.InclusivelyUsesResourcesWithOutTestRunner.Any()))
                    {
                        html.AppendLine("<div class=\"usesHeader\">Inclusively uses resources:</div>");
                        foreach (var resource in aggregateTestTask.Tests.SelectMany(t => t.InclusivelyUsesResourcesWithOutTestRunner).Distinct())
                        {
                            html.AppendLine("                   <div class=\"exclusivelyuses\"><i data-feather=\"unlock\"></i> " + resource + "</div>");
                        }
                    }
                    html.AppendLine("                  </div>");
                }

                html.AppendLine("                  <div class=\"testsection\">");
                renderTests(html, aggregateTestTask);
                html.AppendLine("                  </div>");
            }
            else if(task is GridNodeDisconnectedTask gridnodedisconnectedTask)
            {
                writeField(html, gridnodedisconnectedTask.GridNode + " disconnected", "component");
            }
            else if(task is AggregateEngineInitialisationTask)
            {
                writeField(html, taskName ?? "", "component");
            }
            else if (task is AggregateOtherTask aggregateOtherTask)
            {
                // Other tasks are labelled with their remote host or IP.
                writeField(html, taskName + ": " + aggregateOtherTask.RemoteAddressHostOrIp, "component");
            }
            else if(task is GridNodeInitialisationTask) { 
                writeField(html, taskName ?? "", "component"); }
            else if(task is AggregateTask)
            {
                writeField(html, taskName + ": " + ((AggregateTask)task).ComponentDteName, "component");
            }

            if (task is AggregateTask aggregateTask)
            {
                // Example: Attempt 2 while aborted reads "2 failed attempts"; Attempt 1 while
                // aborted reads "1 failed attempt".
                if (aggregateTask.State == AggregateTaskState.Aborted || aggregateTask.Attempt > 1)
                {
                    html.AppendLine($"                  <div class=\"time\"><div style=\"display:inline;color: red;\">{task.Attempt} {(task.State == AggregateTaskState.Aborted ? "failed " : "")}attempt{(task.Attempt > 1 ? "s" : "")} <i data-feather=\"alert-circle\"></i></div></div>");
                }
            }

            if (task is AggregateTask failedTask && failedTask.State == AggregateTaskState.Failed)
            {
                html.AppendLine($"                  <div class=\"time\"><div style=\"display:inline;color: red;\">failed</div> <i data-feather=\"x\"></i></div>");
            }
            // The 0.# format prints 12.34 s as "12.3" and 5 s as "5".
            html.AppendLine($"                  <div class=\"time\"><div style=\"display:inline;\">{(task.EndTime - task.StartTime).TotalSeconds:0.#}</div> <i data-feather=\"watch\"></i></div>");
            html.AppendLine("                  <div class=\"time\"><div style=\"display:inline;\">" + task.StartTime.ToString(DateTimeFormat) + "</div> <i data-feather=\"arrow-right-circle\"></i></div>");
            html.AppendLine("                  <div class=\"time\"><div style=\"display:inline;\">" + task.EndTime.ToString(DateTimeFormat) + "</div> <i data-feather=\"arrow-left-circle\"></i></div>");
            html.AppendLine("              </div>");
        }

        /// <summary>
        /// Lists tests grouped by namespace and stops at the line limit. It adds a notice with the
        /// shown and total counts when some tests are left out.
        /// </summary>
        private static void renderTests(StringBuilder html, AggregateTestTask aggregateTestTask)
        {
            int nbOfLines = 0;
            int nbOfPassingTests = 0;
            foreach (var byNamespace in aggregateTestTask.Tests.GroupBy(t=>t.Namespace))
            {
                html.AppendLine("                   <div class=\"namespace\"><div style=\"display:inline;\"> " + byNamespace.Key + "</div></div>");
                nbOfLines++;
                // Ordering by a bool puts false first, so failing tests appear ahead of passing
                // ones in each namespace.
                foreach (var test in byNamespace.OrderBy(t => t.IsPassing))
                {
                        if (nbOfLines > MaximumLinesInTestPopup)
                            break;
                        var passingTest = test.IsPassing;
                        string classself = passingTest ? "passingtest" : "failingtest";
                        string icon = passingTest ? "<i data-feather=\"check\"></i>" : "<i data-feather=\"x\"></i>";

                        var testName = test.Name;
                        // A name ending in a dot gets "*" appended.
                        if (testName.EndsWith("."))
                            testName += "*";

                        html.AppendLine($"                   <div class=\"{classself}\"><div style=\"display:inline;margin-left: 10px;\">{icon} {htmlFormat(testName)}</div></div>");
                        nbOfLines++;
                    // Counts every test line written, passing or failing; this is the shown count
                    // used in the notice.
                    nbOfPassingTests++;
                    }
                if (nbOfLines > MaximumLinesInTestPopup)
                    break;
            }

            // The count comparison keeps the notice from appearing when the limit is hit exactly
            // as the last test is written.
            if (nbOfLines > MaximumLinesInTestPopup && nbOfPassingTests < aggregateTestTask.Tests.Count())
            {
                html.AppendLine($"<div class=\"notalltests\">Not all tests are shown ({nbOfPassingTests}/{aggregateTestTask.Tests.Count()})</div>");
            }
        }

        /// <summary>
        /// Turns &lt; and &gt; into the &amp;lt and &amp;gt entity text as written, and adds a
        /// &lt;br&gt; after each newline so multi-line names wrap in the popup.
        /// </summary>
        private static string htmlFormat(string str)
        {
            return str.Replace("<", "&lt").Replace(">", "&gt").Replace("\n", "\n<br>");
        }

        private static void renderEventsInPopup(StringBuilder html, AggregateTaskBase task)
        {
            html.AppendLine("<div class=\"events\">");
            if (task is AggregateTask completedTask)
            {
                html.AppendLine($"<div class=\"event\">ID: {completedTask.Events.OfType<CollectedBaseTaskEvent>().FirstOrDefault()?.TaskId}</div>");
                foreach (var taskEvent in completedTask.Events.OrderBy(e => e.CollectedOn))
                {
                    if (taskEvent is CollectedTaskEvent collectedEvent)
                    {
                        html.AppendLine($"<div class=\"event\">{taskEvent.CollectedOn:O} - {taskEvent.GetType().Name} - {collectedEvent.State} - {collectedEvent.TaskType}</div>");
                    }
                    else
                    {
                        html.AppendLine($"<div class=\"event\">{taskEvent.CollectedOn:O} - {taskEvent.GetType().Name}</div>");
                    }
                }
            }
            html.AppendLine("</div>");
        }

        private static double calculateNumberOfTimeBlocks(EventStore events, int timeBlockSize)
        {
            // One block more than the rounded-up count; for one-second blocks, a 12 s run gives
            // 13.
            return Math.Ceiling((double)(events.Timing.TotalDurationInSeconds/timeBlockSize)) + 1;
        }

        private static double calculateDivHeightForTime(double totalSeconds)
        {
            // The height subtracts one second's worth of pixels and adds 13 px. The Max clamps
            // very short tasks, e.g. 0.1 s gives 1.6-16+13 < 0, so 0.
            return Math.Max(totalSeconds * PixelsPerSecond - PixelsPerSecond + 13, 0);
        }

        /// <summary>
        /// fieldText is written without escaping.
        /// </summary>
        private static void writeField(StringBuilder html, string fieldText, string className)
        {
            html.AppendLine($"                  <div class=\"{className}\">{fieldText}</div>");
        }

        /// <summary>
        /// Writes TimeLineEvents.xml, then TimeLine.html and feather.min.js when ExportFor produces
        /// a page. includeTestProjects is not used here.
        /// </summary>
        public void WriteReport(DiskPath resultsOutputFileOrDir, bool includeTestProjects)
        {
            // When no data collector is registered, nothing is written at all.
            if (!ServiceLocator.Instance.Contains<IDataCollector>())
                return;

            var eventStore = ServiceLocator.Get<IDataCollector>().Events;

            // The target is treated as a directory, matching ExportType.
            var outputDir = DirectoryPath.FromAbsolutePath(resultsOutputFileOrDir.AbsolutePath);
            // The XML dump is written before the HTML is built, so it exists even when there are
            // no tasks.
            var xmlTargetFile = outputDir.GetFile("TimeLineEvents.xml", false);
            xmlTargetFile.WriteContent(eventStore.StoreAsXml(), Encoding.UTF8);

            var timeLineRecord = ExportFor(eventStore);
            if(!timeLineRecord.IsEmptyOrNull())
            {
                var recordFileOutput = outputDir.GetFile("TimeLine.html", false);
                recordFileOutput.WriteContent(timeLineRecord, Encoding.UTF8);

                // The Feather icon script is written next to the page so the data-feather
                // placeholders used throughout the markup can render as icons.
                var resourceFile = outputDir.GetFile("feather.min.js", false);
                resourceFile.WriteContent(Resources.feather_min);
            }
        }
    }


}
