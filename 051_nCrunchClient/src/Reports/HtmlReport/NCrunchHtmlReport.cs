/*
 * Builds an HTML results report inside a chosen directory. WriteReport first copies the page's
 * scripts, stylesheet and images into HtmlReportData, then fills the placeholders in a template
 * with HTML sections for builds, errors and warnings, tests, coverage and hot spots, and writes
 * the page as AllResults.html. Last, it writes one trace-output text file per test into
 * TestOutput; the file names come from the same identifier function that builds the links in the
 * test section. NodeKey and ReportTreeNode form a tree in which child nodes are deduplicated by
 * runtime type and unique id. Shared services come from ServiceLocator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using nCrunch.Client.Model;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.HotSpots;
using nCrunch.Client.UI.HotSpots.Rows;
using nCrunch.Client.UI.TestTree;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Core;
using nCrunch.Core.GlobalErrorHandling;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;

namespace nCrunch.Client.Reports.HtmlReport
{
    public class NCrunchHtmlReport : IExportableReport
    {
        public string DefaultFileOrDirectoryName
        {
            // The name is the solution file name without its extension, then "_Results_", then the
            // current time formatted as year-month-day_hour-minute-second.
            get { return ServiceLocator.Get<ISnapshot>().SolutionFilePath.GetExtensionlessFileName() + "_Results_" + DateTime.Now.ToString("yyyy-MM-dd_hh-mm-ss"); }
        }

        public ReportExportType ExportType
        {
            // Directory means the output path names a folder, which is why WriteReport casts it to
            // DirectoryPath.
            get { return ReportExportType.Directory; }
        }

        public void WriteReport(DiskPath resultsOutputPath, bool includeTestProjects)
        {
            var dataStore = ServiceLocator.Get<IModelDataStore>();
            var snapshot = ServiceLocator.Get<ISnapshot>();
			var resultsOutputDir = (DirectoryPath) resultsOutputPath;
            
            // Resources go in before the page so that the relative HtmlReportData references in
            // the template point at files that exist.
            writeReportResources(resultsOutputDir);

            string resultsText = Resources.AllResultsTemplate;

            // The replacements run in sequence, so their order matters. "#BUILDRESULTS" is
            // replaced before "#RESULTS". Reversing them would make "#RESULTS" match inside
            // "#BUILDRESULTS" and leave a stray "#BUILD" in front of the test section.
            resultsText = resultsText.Replace("#BUILDRESULTS", getBuildResultReportSection(dataStore, snapshot))
                .Replace("#WARNINGSANDERRORS", getWarningsAndErrorsReportSection(snapshot))
                .Replace("#RESULTS", getTestResultReportSection(dataStore))
                .Replace("#COVERAGE", getCoverageResultReportSection(dataStore, snapshot, includeTestProjects))
                .Replace("#HOTSPOTS", getHotSpotsReportSection())
                .Replace("#SOLUTIONFILE", snapshot.SolutionFilePath.AbsolutePath)
                .Replace("#DATESTAMP", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))
                .Replace("#TESTCOUNT", getTestCount(dataStore));

			resultsOutputDir.GetFile("AllResults.html").WriteContent(resultsText);

            // This runs after the page is written. The links in the test section point at files
            // that this call creates.
            writeTestOutputText(dataStore, resultsOutputDir.GetDirectory("TestOutput"));
        }

        private string getHotSpotsReportSection()
        {
            var generator = new HotSpotsLineRowsGenerator(new HotSpotsNoProgressUpdates());
            // The hot-spot lines are sorted by MaxExecutionTime, descending, so the slowest lines
            // come first.
            var defaultSortDirectives = new TreeGridDataSortOrder(new List<LayoutSortDirective> { new LayoutSortDirective { Name = "MaxExecutionTime", SortOrder = SortOrder.Descending } }).GetDataSortDirectives(typeof(HotSpotsTreeRow));
            var reportData = generator.CreateHotSpotsData(defaultSortDirectives, null);

            var txt = new StringBuilder();

            txt.AppendLine("<div class='result collapsed'>");
            txt.AppendLine("<table cellspacing='0' cellpadding='0'>");
            txt.AppendLine("   <tbody>");
            txt.AppendLine("       <tr class='headerRow'>");
            txt.AppendLine("           <td>Location</td>");
            txt.AppendLine("           <td>Line Text</td>");
            txt.AppendLine("           <td>Max Execution Time</td>");
            txt.AppendLine("           <td>Average Execution Time</td>");
            txt.AppendLine("           <td>Total Execution Time</td>");
            txt.AppendLine("       </tr>");
            
            // Cast throws InvalidCastException if the generator yields a row that is not a
            // HotSpotsTreeRow.
            foreach (var rowData in reportData.AllRows.Cast<HotSpotsTreeRow>())
            {
                txt.AppendLine("       <tr class='childRow'>");
                txt.AppendLine("           <td class='nameCell'>" + rowData.Location + "</td>");
                txt.AppendLine("           <td class='nameCell'>" + rowData.LineText + "</td>");
                // Each duration value is printed followed by a literal " ms" suffix.
                txt.AppendLine("           <td class='metricCell'>" + rowData.MaxExecutionTime.CurrentDuration + " ms</td>");
                txt.AppendLine("           <td class='metricCell'>" + rowData.AverageExecutionTime.CurrentDuration + " ms</td>");
                txt.AppendLine("           <td class='metricCell'>" + rowData.TotalExecutionTime.CurrentDuration + " ms</td>");
                txt.AppendLine("       </tr>");
            }

            txt.AppendLine("   </tbody>");
            txt.AppendLine("</table>");
            txt.AppendLine("</div>");

            return txt.ToString();
        }

        private static string getTestCount(IModelDataStore dataStore)
        {
            // The failed count takes only tests that have run, are current and are not ignored.
            // The not-run count covers non-ignored tests that never ran or whose result is out of
            // date.
            var testsFailed = dataStore.AllTests.Count(t => t.HasRun && !t.IsOutOfDate.Value && t.ExecutionOutput.IsFail && !t.IsIgnored);
            var testsNotRun = dataStore.AllTests.Count(t => !t.IsIgnored && (!t.HasRun || t.IsOutOfDate.Value));
            var testsPassed = dataStore.AllTests.Count(t => t.HasRun && !t.IsOutOfDate.Value && t.ExecutionOutput.IsPass);

            return $"Tests passed: {testsPassed}, failed: {testsFailed}, not run {testsNotRun}";
        }

        private void writeTestOutputText(IModelDataStore dataStore, DirectoryPath testOutputDir)
        {
            // The directory is deleted and then recreated before any test output is written into
            // it.
            testOutputDir.Delete(false);
            testOutputDir.EnsureExists();

            foreach (var test in dataStore.AllTests)
            {
                // This is the same testWasRun and HasTraceOutput check that controls the "Show
                // test output text" link. It means each link in the page has a matching file.
                if (testWasRun(test) && test.ExecutionOutput.HasTraceOutput)
                    testOutputDir.GetFile(getTestIdentifier(test.TestName.UniqueId)).WriteContent(test.ExecutionOutput.TraceOutput.GetText());
            }
        }

        private string getTestIdentifier(string uniqueId)
        {
            // Three characters are mapped to underscore codes, which keeps "/" from acting as a
            // path separator in the file name. For example, "ab/c+d=" becomes "ab_0c_1d_2.txt".
            return uniqueId.Replace("/", "_0").Replace("+", "_1").Replace("=", "_2") + ".txt";
        }

        private string getWarningsAndErrorsReportSection(ISnapshot snapshot)
        {
            var txt = new StringBuilder();

            // Errors come first, then global warnings, then per-component warnings with components
            // ordered by DteName.
            var globalErrorManager = ServiceLocator.Get<GlobalErrorManager>();
            foreach (var error in globalErrorManager.Errors)
            { 
                txt.AppendLine("<div class='result collapsed'>");
                txt.AppendLine("  <div class='resultHeader error'>");
                txt.AppendLine("    <span class='name'>" + error.Name + "</span>");
                txt.AppendLine("  </div>");
                txt.AppendLine("  <div class='resultSummary'>");
                // Each newline gets a <br /> after it, so the line breaks of the text survive in
                // HTML.
                txt.AppendLine(error.Text.Replace("\n", "\n<br />"));
                txt.AppendLine("  </div>");
                txt.AppendLine("</div>");
            }

            var globalWarningManager = ServiceLocator.Get<IGlobalWarningManager>();
            foreach (var warning in globalWarningManager.GetCurrentlyApplicableWarnings())
            {
                txt.AppendLine("<div class='result collapsed'>");
                txt.AppendLine("  <div class='resultHeader warning'>");
                txt.AppendLine("    <span class='name'>" + warning.Name + "</span>");
                txt.AppendLine("  </div>");
                txt.AppendLine("  <div class='resultSummary'>");
                txt.AppendLine(warning.Description.Replace("\n", "\n<br />"));
                txt.AppendLine("  </div>");
                txt.AppendLine("</div>");
            }

            var clientSettings = ServiceLocator.Get<ClientSettings>();
            
            foreach (var component in snapshot.SnapshotComponents.OrderBy(c => c.DteName))
            {
	            foreach (var warning in component.Warnings)
	            {
		            // A warning is skipped when its key, as a string, appears in the
		            // hidden-warning set stored for this component's UniqueName.
		            if (clientSettings.HiddenComponentWarnings.Get(component.UniqueName).ToHashSet().Contains(warning.Key.ToString()))
			            continue;

		            var warningDetail = Warnings.GetWarningById(warning.Key);

                    txt.AppendLine("<div class='result collapsed'>");
	                txt.AppendLine("  <div class='resultHeader warning'>");
	                txt.AppendLine("    <span class='name'>" + component.DteName + ": " + warningDetail.Name + "</span>");
	                txt.AppendLine("  </div>");
	                txt.AppendLine("  <div class='resultSummary'>");
					// The description is used as a format string, with the whole warning entry
					// passed as argument {0}.
					txt.AppendLine(string.Format(warningDetail.Description.Replace("\n", "\n<br />"), warning));
					txt.AppendLine("  </div>");
	                txt.AppendLine("</div>");
                }
            }

            return txt.ToString();
        }

        private string getBuildResultReportSection(IModelDataStore dataStore, ISnapshot snapshot)
        {
            var buildResultText = new StringBuilder();

            foreach (var component in snapshot.SnapshotComponents.OrderBy(c => c.DteName))
            {
                // The model component, looked up by UniqueName, supplies the state summary added
                // at the end of this block.
                var modelComponent = dataStore.GetModelComponent(component.UniqueName);

                buildResultText.AppendLine("<div class='result collapsed'>");
                buildResultText.AppendLine("  <div class='resultHeader " + getBuildResultClass(component) + "'>");
                buildResultText.AppendLine("    <span class='name'>" + component.DteName + "</span>");
                // The build time is shown when a primary build output exists; otherwise the text
                // "not run" is shown.
                buildResultText.AppendLine("    <span class='executionTime'>(" + (component.PrimaryBuildOutput == null ? "not run" : component.PrimaryBuildOutput.BuildTime.ToString()) + ")</span>");
                buildResultText.AppendLine("  </div>");
                buildResultText.AppendLine("  <div class='resultSummary'>");
                buildResultText.AppendLine("    <div class='field'><span class='fieldName'>Path:</span><span class='fieldValue'>" + component.ProjFilePath.AbsolutePath + "</span></div>");
                buildResultText.AppendLine("    <div class='field'><span class='fieldName'>Result:</span><span class='fieldValue'>" + getBuildResultDescription(component) + "</span></div>");

                var linkedOutputText = new LinkedOutputText();
                // The state writes its summary into a LinkedOutputText. Its text then goes through
                // htmlFormat so that angle brackets and newlines display as text.
                modelComponent.State.ConstructStateSummary(linkedOutputText, component);
                buildResultText.Append("<br>" + htmlFormat(linkedOutputText.Text));

                buildResultText.AppendLine("  </div>");
                buildResultText.AppendLine("</div>");
            }

            return buildResultText.ToString();
        }

        /// <summary>
        /// The checks run in priority order: ignored, then load errors, then missing build output,
        /// then build or workspace errors, then analysis failure. So an ignored component reads
        /// "ignored" even if it failed to load. getBuildResultDescription follows the same order,
        /// so a change here needs the same change there to keep the CSS class and the label in
        /// step.
        /// </summary>
        private string getBuildResultClass(SnapshotComponent component)
        {
            if (ServiceLocator.Get<ClientSettings>().IgnoreThisComponentCompletely.Get(component.UniqueName))
                return "ignored";
            
            if (component.LoadErrors.Count > 0)
                return "fail";
            
            if (component.PrimaryBuildOutput == null)
                return "notRun";
            
            if (component.PrimaryBuildOutput.BuildErrors.Count > 0 || component.PrimaryBuildOutput.WorkspaceErrors.Count > 0)
                return "fail";
            
            // An analysis failure counts only when analysis output exists and carries a failure
            // message.
            if (component.PrimaryAnalysisOutput != null && component.PrimaryAnalysisOutput.FailureMessage != null)
                return "fail";

            return "pass";
        }

        private string getBuildResultDescription(SnapshotComponent component)
        {
            if (ServiceLocator.Get<ClientSettings>().IgnoreThisComponentCompletely.Get(component.UniqueName))
                return "Ignored";

            if (component.LoadErrors.Count > 0)
                return "Load Failure";
			
            if (component.PrimaryBuildOutput == null)
                return "Not Run";

            if (component.PrimaryBuildOutput.BuildErrors.Count > 0 || component.PrimaryBuildOutput.WorkspaceErrors.Count > 0)
                return "Build Failure";

            if (component.PrimaryAnalysisOutput != null && component.PrimaryAnalysisOutput.FailureMessage != null)
                return "Analysis Failure";

            return "Build Successful";
        }

        private string getTestResultReportSection(IModelDataStore dataStore)
        {
            var testResults = new StringBuilder();

            // Tests are listed alphabetically by LongDisplayName.
            foreach (var test in dataStore.AllTests.OrderBy(t => t.LongDisplayName))
            {
                testResults.AppendLine("<div class='result collapsed'>");
                testResults.AppendLine("  <div class='resultHeader " + getTestResultClass(test) + "'>");
                testResults.AppendLine("    <span class='name'>" + htmlFormat(test.LongDisplayName) + "</span>");
                // The execution time is shown only for a current result; a test that never ran or
                // is out of date shows "not run".
                testResults.AppendLine("    <span class='executionTime'>(" + (testWasRun(test) ? test.ExecutionOutput.ExecutionTime.ToString() : "not run") + ")</span>");
                testResults.AppendLine("  </div>");
                testResults.AppendLine("  <div class='resultSummary'>");
                testResults.AppendLine("    <div class='field'><span class='fieldName'>Project:</span><span class='fieldValue'>" + test.ModelComponent.DteName + "</span></div>");
                testResults.AppendLine("    <div class='field'><span class='fieldName'>Result:</span><span class='fieldValue'>" + getTestResultDescription(test) + "</span></div>");

                if (testWasRun(test))
                {
                    testResults.AppendLine("    <div class='field'><span class='fieldName'>Server used:</span><span class='fieldValue'>" + test.ExecutionOutput.ExecutedOnNode + "</span></div>");
                    // Each exception string goes through htmlFormat, so its markup characters
                    // display as text and its newlines become line breaks.
                    if (test.ExecutionOutput.Exceptions.Length > 0)
                    {
                        testResults.AppendLine("    <div class='field'><span class='fieldName'>Exceptions:</span>");
                        foreach (var exception in test.ExecutionOutput.Exceptions)
                            testResults.AppendLine("    <div class='exception'>" + htmlFormat(exception.UnparsedExceptionString) + "</div>");
                        testResults.AppendLine("    </div>");
                    }
                    if (test.ExecutionOutput.HasTraceOutput)
                        testResults.AppendLine("    <a class='showTestOutputLink' target='_blank' href='TestOutput/" + getTestIdentifier(test.TestName.UniqueId) + "'>Show test output text</a>");
                }
                testResults.AppendLine("  </div>");
                testResults.AppendLine("</div>");
            }

            return testResults.ToString();

        }

        private string htmlFormat(string str)
        {
            // For example, "a<b\nc" becomes "a&ltb\n<br>c".
            return str.Replace("<", "&lt").Replace(">", "&gt").Replace("\n", "\n<br>");
        }

        private bool testWasRun(ModelTest test)
        {
            // A result counts only if the test has run and that result is not out of date.
            return test.HasRun && !test.IsOutOfDate.Value;
        }

        private string getTestResultClass(ModelTest test)
        {
            // The ignored check comes first, so an ignored test is labelled ignored whatever its
            // run state is.
            if (test.IsIgnored)
                return "ignored";
            if (!testWasRun(test))
                return "notRun";
            if (test.ExecutionOutput.IsPass)
                return "pass";
            return "fail";
        }

        private string getTestResultDescription(ModelTest test)
        {
            if (test.IsIgnored)
                return "Ignored";
            // This is the same condition as !testWasRun(test), written out inline.
            if (!test.HasRun || test.IsOutOfDate.Value)
                return "Not Run";
            if (test.ExecutionOutput.IsPass)
                return "Passed";
            return "Failed";
        }

        private string getCoverageResultReportSection(IModelDataStore dataStore, ISnapshot snapshot, bool includeTestProjects)
        {
            // The coverage HTML is built entirely by CoverageReportTree. includeTestProjects is
            // passed through unchanged from WriteReport.
            var reportTree = new CoverageReportTree(snapshot, dataStore, includeTestProjects);
            return reportTree.GetHtmlContent();
        }

        private void writeReportResources(DirectoryPath resultsOutputDir)
        {
            // Text resources are written with WriteContent, while image resources are saved to the
            // file's absolute path. Every path is relative to the output directory and lies under
            // HtmlReportData, which the template's references rely on.
            resultsOutputDir.GetFile("HtmlReportData\\jquery-1.11.1.min.js").WriteContent(Resources.jquery_1_11_1_min);
            resultsOutputDir.GetFile("HtmlReportData\\feather.min.js").WriteContent(Resources.feather_min);
            resultsOutputDir.GetFile("HtmlReportData\\Report.css").WriteContent(Resources.ReportCss);
            resultsOutputDir.GetFile("HtmlReportData\\Report.js").WriteContent(Resources.ReportJs);
            Resources.plus.Save(resultsOutputDir.GetFile("HtmlReportData\\plus.png").AbsolutePath);
            Resources.minus.Save(resultsOutputDir.GetFile("HtmlReportData\\minus.png").AbsolutePath);
            Resources.N_logo.Save(resultsOutputDir.GetFile("HtmlReportData\\N-logo.png").AbsolutePath);
            Resources.bg_grey.Save(resultsOutputDir.GetFile("HtmlReportData\\bg-grey.jpg").AbsolutePath);
            Resources.cog.Save(resultsOutputDir.GetFile("HtmlReportData\\cog.png").AbsolutePath);
            Resources.document.Save(resultsOutputDir.GetFile("HtmlReportData\\document.png").AbsolutePath);
            Resources.folder.Save(resultsOutputDir.GetFile("HtmlReportData\\folder.png").AbsolutePath);
            Resources.box.Save(resultsOutputDir.GetFile("HtmlReportData\\box.png").AbsolutePath);
        }
    }

    /// <summary>
    /// Serves as a dictionary key for a ReportTreeNode. Two keys are equal when their nodes have
    /// the same runtime type and the same UniqueId, whatever the node instances are.
    /// </summary>
    public class NodeKey
    {
        private readonly ReportTreeNode _node;

        public NodeKey(ReportTreeNode node)
        {
            _node = node;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (!(obj is NodeKey))
                return false;

            NodeKey other = (NodeKey) obj;
            // The type check keeps nodes of different kinds apart: for example, two different node
            // classes that both report UniqueId "X" give unequal keys.
            if (_node.GetType() != other._node.GetType())
                return false;
            return _node.UniqueId == other._node.UniqueId;
        }

        public override int GetHashCode()
        {
            // The hash combines the same two parts that Equals compares, so keys that are equal
            // always hash alike.
            return _node.GetType().GetHashCode() ^ _node.UniqueId.GetHashCode();
        }
    }

    /// <summary>
    /// Base for the report tree. Each node holds its children in a dictionary keyed by NodeKey, so
    /// a parent never has two children of the same type with the same UniqueId.
    /// </summary>
    public abstract class ReportTreeNode
    {
        public ReportTreeNode()
        {
            ChildNodes = new Dictionary<NodeKey, ReportTreeNode>();
        }
        public Dictionary<NodeKey, ReportTreeNode> ChildNodes { get; private set; }
        public abstract string UniqueId { get; }
        public abstract string SequenceName { get; }

        /// <summary>
        /// Returns the child already stored under an equal key; otherwise it adds the given node
        /// and returns that node. Callers must keep the return value: if two separate instances
        /// with the same type and UniqueId are passed in turn, the second call returns the first
        /// instance and drops its argument. The (T) cast holds because equal keys imply the same
        /// runtime type.
        /// </summary>
        public T EnsureChildNodeExists<T>(T node) where T : ReportTreeNode
        {
            NodeKey key = new NodeKey(node);
            var existingNode = ChildNodes.TryGet(key);

            if (existingNode == null)
                ChildNodes.Add(key, node);
            else
                return (T) existingNode;

            return node;
        }
    }
}
