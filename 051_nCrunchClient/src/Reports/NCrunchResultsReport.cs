/*
 * Exports every test in the model data store to one XML file. Tests are grouped by project
 * DteName, projects and tests are sorted by name, and each test becomes a test element whose
 * result attribute comes from GetResult. GetResult is public and static because
 * NUnitTestResultsReport calls it for its own counts and results, so both reports classify every
 * test the same way. Only tests with a current run get timing, exception and output content.
 */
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
    /// Writes every test's result, execution time, exceptions and trace output as a custom XML
    /// format, project by project. Exception and output text goes into CDATA sections.
    /// </summary>
    public class NCrunchResultsReport : IExportableReport
    {
        public string DefaultFileOrDirectoryName => "NCrunchResults.xml";

        public ReportExportType ExportType => ReportExportType.File;

        public void WriteReport(DiskPath resultsOutputFile, bool includeTestProjects)
        {
            var dataStore = ServiceLocator.Get<IModelDataStore>();
            var snapshot = ServiceLocator.Get<ISnapshot>();

            // The StreamWriter is opened with append false, so an existing file is overwritten;
            // disposing the XmlTextWriter at the end of the using closes the underlying stream.
            using (var writer = new XmlTextWriter(new StreamWriter(resultsOutputFile.AbsolutePath, false, Encoding.UTF8)) {Formatting = Formatting.Indented})
            {
                // Passing true writes standalone="yes" in the XML declaration.
                writer.WriteStartDocument(true);
                writer.WriteComment("This is a custom NCrunch file format");
                writer.WriteStartElement("solution");
                writer.WriteAttributeString("path", snapshot.SolutionFilePath.AbsolutePath);

                // Grouping and ordering use default string comparison on the project name, so the
                // XML lists projects in sorted name order.
                foreach (var project in dataStore.AllTests.GroupBy(t => t.ModelComponent.DteName).OrderBy(g => g.Key))
                {
                    writer.WriteStartElement("project");
                    writer.WriteAttributeString("name", project.Key);

                    foreach (var test in project.OrderBy(t => t.LongDisplayName))
                        writeTest(writer, test);

                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }
        }

        private static void writeTest(XmlTextWriter writer, ModelTest test)
        {
            writer.WriteStartElement("test");
            writer.WriteAttributeString("name", test.LongDisplayName);
            writer.WriteAttributeString("fixture", test.Fixture);
            writer.WriteAttributeString("result", GetResult(test));

            // A stale result counts as not run, as in the HTML report.
            if (test.HasRun && !test.IsOutOfDate.Value)
            {
                // TimeSpan.ToString uses the constant format, so 1.25 seconds is written as
                // "00:00:01.2500000".
                writer.WriteAttributeString("executionTime", test.ExecutionOutput.ExecutionTime.ToString());

                foreach (var exception in test.ExecutionOutput.Exceptions)
                {
                    writer.WriteStartElement("exception");
                    writer.WriteCDataSafe(exception.UnparsedExceptionString);
                    writer.WriteEndElement();
                }

                if (test.ExecutionOutput.HasTraceOutput)
                {
                    writer.WriteStartElement("output");
                    writer.WriteCDataSafe(test.ExecutionOutput.TraceOutput.GetText());
                    writer.WriteEndElement();
                }
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Ignored wins over every other state; a run result that is not a pass is a failure.
        /// </summary>
        public static string GetResult(ModelTest test)
        {
            // Checked first, so an ignored test still reports Ignored whether its last run is
            // stale or current.
            if (test.IsIgnored)
                return "Ignored";
            if (!test.HasRun || test.IsOutOfDate.Value)
                return "NotRun";
            return test.ExecutionOutput.IsPass ? "Passed" : "Failed";
        }
    }
}
