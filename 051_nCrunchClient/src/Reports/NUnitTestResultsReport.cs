/*
 * Builds an NUnit 2 style results file from the same per-test classification that
 * NCrunchResultsReport.GetResult gives. The counts go on the root element, and each project
 * becomes an Assembly suite whose executed and success flags follow its tests' results.
 * writeStartTestSuite leaves its results element open, so the caller adds the test cases and then
 * closes both elements. Passed and Failed map to Success and Failure, Ignored stays Ignored, and
 * NotRun becomes NotRunnable.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core;

namespace nCrunch.Client.Reports
{
    /// <summary>
    /// Writes the test results in the NUnit 2 results file format (test-results, one Assembly
    /// test-suite per project, test-case per test), which build servers read.
    /// </summary>
    public class NUnitTestResultsReport : IExportableReport
    {
        public string DefaultFileOrDirectoryName => "NUnitResults.xml";

        public ReportExportType ExportType => ReportExportType.File;

        public void WriteReport(DiskPath resultsOutputFile, bool includeTestProjects)
        {
            var tests = ServiceLocator.Get<IModelDataStore>().AllTests.ToArray();
            // Parallel to tests and computed once, so the root counts below scan strings instead
            // of classifying each test again.
            var results = tests.Select(NCrunchResultsReport.GetResult).ToArray();
            // Taken once so that the date and time attributes come from the same local instant.
            var now = DateTime.Now;

            using (var writer = new XmlTextWriter(new StreamWriter(resultsOutputFile.AbsolutePath, false, Encoding.UTF8)) {Formatting = Formatting.Indented})
            {
                writer.WriteStartDocument(true);
                writer.WriteStartElement("test-results");
                writer.WriteAttributeString("name", ServiceLocator.Get<ISnapshot>().SolutionFilePath.AbsolutePath);
                // Ignored tests are left out of total but counted under both not-run and ignored:
                // with 6 passed, 2 failed, 1 not run and 1 ignored, total is 9, failures 2,
                // not-run 2 and ignored 1.
                writer.WriteAttributeString("total", results.Count(r => r != "Ignored").ToString());
                // Errors is fixed at 0, and failing tests are reported under failures.
                writer.WriteAttributeString("errors", "0");
                writer.WriteAttributeString("failures", results.Count(r => r == "Failed").ToString());
                writer.WriteAttributeString("not-run", results.Count(r => r == "NotRun" || r == "Ignored").ToString());
                writer.WriteAttributeString("ignored", results.Count(r => r == "Ignored").ToString());
                writer.WriteAttributeString("date", now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("time", now.ToString("HH:mm:ss", CultureInfo.InvariantCulture));

                foreach (var project in tests.GroupBy(t => t.ModelComponent.DteName).OrderBy(g => g.Key))
                {
                    var projectResults = project.Select(NCrunchResultsReport.GetResult).ToArray();
                    // A suite is executed when any of its tests passed or failed, and it succeeds
                    // when none failed; a project with only not-run and ignored tests is written
                    // as executed False with result Inconclusive.
                    writeStartTestSuite(writer, project.Key, projectResults.Contains("Passed") || projectResults.Contains("Failed"), !projectResults.Contains("Failed"),
                        project.Where(t => t.HasRun).Sum(t => t.ExecutionOutput.ExecutionTime.TotalSeconds));

                    foreach (var test in project.OrderBy(t => t.LongDisplayName))
                        writeTestCase(writer, test);

                    // These two end elements close the results and test-suite elements opened by
                    // writeStartTestSuite, in that order.
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }
        }

        private static void writeStartTestSuite(XmlTextWriter writer, string name, bool executed, bool success, double seconds)
        {
            writer.WriteStartElement("test-suite");
            writer.WriteAttributeString("type", "Assembly");
            writer.WriteAttributeString("name", name);
            writer.WriteAttributeString("executed", executed ? "True" : "False");
            writer.WriteAttributeString("result", !executed ? "Inconclusive" : success ? "Success" : "Failure");
            writer.WriteAttributeString("success", (executed && success) ? "True" : "False");
            // Three decimals with the invariant culture, so 1.5 seconds is always "1.500" whatever
            // the machine's decimal separator.
            writer.WriteAttributeString("time", seconds.ToString("0.000", CultureInfo.InvariantCulture));
            writer.WriteStartElement("results");
        }

        private static void writeTestCase(XmlTextWriter writer, ModelTest test)
        {
            var result = NCrunchResultsReport.GetResult(test);

            writer.WriteStartElement("test-case");
            writer.WriteAttributeString("name", test.LongDisplayName);
            writer.WriteAttributeString("executed", (result == "Passed" || result == "Failed") ? "True" : "False");
            writer.WriteAttributeString("result", result == "Passed" ? "Success" : result == "Failed" ? "Failure" : result == "Ignored" ? "Ignored" : "NotRunnable");

            // Only tests with a current run get the success and time attributes.
            if (result == "Passed" || result == "Failed")
            {
                writer.WriteAttributeString("success", result == "Passed" ? "True" : "False");
                writer.WriteAttributeString("time", test.ExecutionOutput.ExecutionTime.TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture));
            }

            if (result == "Failed")
            {
                // The first exception's full text becomes the message, or an empty string when
                // there is none; the stack trace joins the messages of every exception's stack
                // entries, one per line.
                var exception = test.ExecutionOutput.Exceptions.FirstOrDefault();
                writer.WriteStartElement("failure");
                writer.WriteStartElement("message");
                writer.WriteCDataSafe(exception?.UnparsedExceptionString ?? string.Empty);
                writer.WriteEndElement();
                writer.WriteStartElement("stack-trace");
                writer.WriteCDataSafe(string.Join(Environment.NewLine, test.ExecutionOutput.Exceptions.SelectMany(e => e.StackEntries).Select(s => s.Message)));
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            else if (result != "Passed")
            {
                writer.WriteStartElement("reason");
                // Ignored and not-run tests get a reason instead of a failure, while passed tests
                // get neither.
                writer.WriteElementString("message", result == "Ignored" ? "Ignored" : "Not run");
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }
    }
}
