/*
 * Exports per-line test coverage for the current solution snapshot as indented UTF-8 XML, nested
 * as solution, then project, then sourceFile, then line. WriteReport stores the data store and
 * opens the writer in fields, then walks each snapshot component and each code member in it
 * through the private helpers. Those helpers read both fields, so they only work while WriteReport
 * is running. Each covered line records how many covering tests are still present and have run.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using nCrunch.Client.Model;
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

        public string DefaultFileOrDirectoryName
        {
            get { return "RawCoverageResults.xml"; }
        }

        public ReportExportType ExportType { get { return ReportExportType.File; } }

        public void WriteReport(DiskPath resultsOutputFile, bool includeTestProjects)
        {
            _dataStore = ServiceLocator.Get<IModelDataStore>();
            var snapshot = ServiceLocator.Get<ISnapshot>();

            // The false argument overwrites any existing file, and disposing the writer at the end
            // of the using block flushes and closes the stream.
            using (_writer = new XmlTextWriter(new StreamWriter(resultsOutputFile.AbsolutePath, false, Encoding.UTF8))
                                 {Formatting = Formatting.Indented})
            {
                // Passing true writes standalone="yes" into the XML declaration.
                _writer.WriteStartDocument(true);
                _writer.WriteComment("This is a custom NCrunch file format");

                _writer.WriteStartElement("solution");
                _writer.WriteAttributeString("path", snapshot.SolutionFilePath.AbsolutePath);

                foreach (var component in snapshot.SnapshotComponents)
                    writeComponent(component);

                _writer.WriteEndElement();
            }
        }

        private void writeComponent(SnapshotComponent component)
        {
            _writer.WriteStartElement("project");
            _writer.WriteAttributeString("name", component.DteName);
            _writer.WriteAttributeString("path", component.ProjFilePath.AbsolutePath);

            // Only members that are CodeMember instances are exported; each is written as one
            // sourceFile element.
            foreach (var member in component.Members.OfType<CodeMember>())
                writeSourceFile(member, component.ProjFilePath.Directory);

            _writer.WriteEndElement();
        }

        private void writeSourceFile(CodeMember member, DirectoryPath projectDir)
        {
            _writer.WriteStartElement("sourceFile");
            _writer.WriteAttributeString("name", getMemberName(member, projectDir));
            _writer.WriteAttributeString("path", member.FilePath.AbsolutePath);

            // The snapshot member is mapped to its model counterpart by Id, because the coverage
            // database is queried with model members.
            var modelMember = _dataStore.GetCodeMemberById(member.Id);

            var lineCoverage = _dataStore.CoverageDatabase.GetLineCoverageForCodeMember(modelMember);
            if (lineCoverage.Length > 0)
            {
                // The array index is zero-based while source lines start at 1, so entry 0 is
                // written as number="1".
                for (var i = 0; i < lineCoverage.Length; ++i)
                {
                    var coveringTests = lineCoverage[i];
                    // A null entry means the line has no coverage data, so no line element is
                    // written for it; an empty set still produces coveringTests="0".
                    if (coveringTests == null)
                        continue;

                    _writer.WriteStartElement("line");
                    _writer.WriteAttributeString("number", (i + 1).ToString());
                    _writer.WriteAttributeString("coveringTests",
                                                 coveringTests.Count(p => !p.Test.IsRemoved && p.Test.HasRun).ToString());
                    _writer.WriteEndElement();
                }
            }

            _writer.WriteEndElement();
        }

        private string getMemberName(CodeMember member, DirectoryPath projectDir)
        {
            // When the relative path cannot be computed, any exception falls back to the absolute
            // path, so the name attribute is always filled.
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
