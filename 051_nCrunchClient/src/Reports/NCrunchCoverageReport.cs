/*
 * Writes code coverage as indented UTF-8 XML to the output file. The root solution element holds
 * one project element per snapshot component, each holding a sourceFile element per code member.
 * Each covered line becomes a line element with its 1-based number and the count of tests covering
 * it. The shared _writer field is set for the duration of WriteReport, so the private helpers
 * write into the same document without passing it around; they are only valid while that call is
 * running.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage.Indexes.Line;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core;
using nCrunch.Core.ProjectItems;

namespace nCrunch.Client.Reports
{
    public class NCrunchCoverageReport : IExportableReport 
    {
        private XmlTextWriter _writer;
        private IModelDataStore _dataStore;

        public string DefaultFileOrDirectoryName => "RawCoverageResults.xml";

        public ReportExportType ExportType => ReportExportType.File;

        public void WriteReport(DiskPath resultsOutputFile, bool includeTestProjects)
        {
            _dataStore = ServiceLocator.Get<IModelDataStore>();
            var snapshot = ServiceLocator.Get<ISnapshot>();

            // The StreamWriter overwrites any existing file, and the using block disposes the
            // writer once the document has been written.
            using (_writer = new XmlTextWriter(new StreamWriter(resultsOutputFile.AbsolutePath, false, Encoding.UTF8)) {Formatting = Formatting.Indented})
                writeDocument(snapshot);
        }

        private void writeDocument(ISnapshot snapshot)
        {
            // Passing true marks the XML declaration as standalone.
            _writer.WriteStartDocument(true);
            _writer.WriteComment("This is a custom NCrunch file format");
            _writer.WriteStartElement("solution");
            _writer.WriteAttributeString("path", snapshot.SolutionFilePath.AbsolutePath);

            foreach(var component in snapshot.SnapshotComponents)
                writeComponent(component);

            _writer.WriteEndElement();
        }

        private void writeComponent(SnapshotComponent component)
        {
            _writer.WriteStartElement("project");
            _writer.WriteAttributeString("name", component.DteName);
            _writer.WriteAttributeString("path", component.ProjFilePath.AbsolutePath);

            // Only members that are CodeMember produce sourceFile elements; other member types in
            // the component are skipped.
            foreach(var member in component.Members.OfType<CodeMember>())
                writeSourceFile(member, component.ProjFilePath.Directory);

            _writer.WriteEndElement();
        }

        private void writeSourceFile(CodeMember member, DirectoryPath projectDir)
        {
            _writer.WriteStartElement("sourceFile");
            _writer.WriteAttributeString("name", getMemberName(member, projectDir));
            _writer.WriteAttributeString("path", member.FilePath.AbsolutePath);

            // The snapshot member is resolved to the data store's model member by Id, because the
            // coverage database is queried with the model member.
            var modelMember = _dataStore.GetCodeMemberById(member.Id);
            var coveredLines = _dataStore.CoverageDatabase.GetLineCoverageForCodeMember(modelMember);

            if (coveredLines.Length > 0)
            {
                // Array index n is line n+1, so index 4 is written as line number 5; null entries
                // have no coverage data and produce no element.
                for (var n = 0; n < coveredLines.Length; n++)
                {
                    var coveredLine = coveredLines[n];

                    if (coveredLine == null)
                        continue;

                    _writer.WriteStartElement("line");
                    _writer.WriteAttributeString("number", (n + 1).ToString());
                    // Only tests that are not removed and have run are counted, so a line whose
                    // tests are all pending is still written, with 0.
                    _writer.WriteAttributeString("coveringTests", coveredLine.Count(p => !p.Test.IsRemoved && p.Test.HasRun).ToString());
                    _writer.WriteEndElement();
                }
            }

            _writer.WriteEndElement();
        }

        /// <summary>
        /// Prefers a path relative to the project directory; if MakeRelativeTo throws for any
        /// reason, the absolute path is used instead.
        /// </summary>
        private string getMemberName(CodeMember member, DirectoryPath projectDir)
        {
            try
            {
                return member.FilePath.MakeRelativeTo(projectDir);
            }
            catch
            {
                return member.FilePath.AbsolutePath;
            }
        }
    }
}
