/*
 * Writes an OpenCover-style XML coverage report from the current snapshot. WriteReport first
 * merges the coverage report structures of the snapshot components into one set. It then gathers
 * per-line covered flags for code members, keyed by source file path, and copies those flags onto
 * each sequence point of the merged set. Only after that mapping does it stream the XML: a session
 * summary, then each module with its summary, file list and classes, with each class holding
 * methods, their sequence points and a method point. Branch, complexity and crap values are
 * written as fixed zeros throughout.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage.Indexes.Line;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core;
using nCrunch.Compiler;
using nCrunch.Core.ProjectItems;

namespace nCrunch.Client.Reports
{
    public class OpenCoverReport : IExportableReport
    {
        // For details regarding OpenCover: http://www.opencover.net/help-manual
        public void WriteReport(DiskPath resultsOutputFileOrDir, bool includeTestProjects)
        {
            // The given path is converted to a FilePath from its absolute form, and the XML is
            // written to that path.
            var resultsFile = FilePath.FromAbsoluteOrRelativePath(resultsOutputFileOrDir.AbsolutePath);
            var snapshot = ServiceLocator.Get<ISnapshot>();
            var modelDataStore = ServiceLocator.Get<IModelDataStore>();

            // When no component carries a report structure, the method returns without creating or
            // touching the output file.
            if (isTheCoverageReportStructureAvailable(snapshot))
            {
                // Components lacking a build output or a structure are filtered out before
                // combining, so the merged set holds only modules that can be reported.
                var structure = CoverageReportStructure.CombineModulesFromCollection(snapshot.SnapshotComponents
                    .Where(sn => sn?.PrimaryBuildOutput?.CoverageReportStructure != null)
                    .Select(sn => sn?.PrimaryBuildOutput?.CoverageReportStructure).ToArray());
                // Keyed by a source file's absolute path. Each inner map goes from a 1-based line
                // number to whether a test that has not been removed covered that line.
                var dictionaryOfCoverage = new Dictionary<string, Dictionary<int, bool>>();

                // Extraction must run before mapping, because mapping reads this dictionary to set
                // the Covered flag that the sequence point output writes as vc.
                extractLineCoverageForCodeMembers(snapshot, modelDataStore, dictionaryOfCoverage);
                mapCurrentCoverageToTheReportStructure(structure, dictionaryOfCoverage);

                // Disposing the writer at the end of the using block flushes and closes the file;
                // the output is UTF-8 and indented.
                var writer = new XmlTextWriter(resultsFile.AbsolutePath, System.Text.Encoding.UTF8)
                    {Formatting = Formatting.Indented};
                using (XmlWriter xmlWriter = writer)
                {
                    xmlWriter.WriteStartDocument();
                    xmlWriter.WriteStartElement("CoverageSession");
                    // These declare the xsd and xsi prefixes on the root element, so the xsi:type
                    // attribute written later on each MethodPoint resolves to the schema-instance
                    // namespace.
                    xmlWriter.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");
                    xmlWriter.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                    xmlWriter.WriteAttributeString("Version", "4.7.922.0");

                    // Session totals are summed across modules, and the percentage comes from the
                    // summed counts rather than an average of module percentages. For example,
                    // modules with 10 of 20 and 0 of 80 points give 10 of 100, which is 10, not
                    // 25.
                    writeSummary(xmlWriter,
                        structure.CoverageReportStructures.Sum(c => c.SequencePointCount).ToString(),
                        structure.CoverageReportStructures.Sum(c => c.CoveredSequencePointCount).ToString(),
                        calculateCoverage(structure.CoverageReportStructures.Sum(c => c.CoveredSequencePointCount),
                            structure.CoverageReportStructures.Sum(c => c.SequencePointCount)).ToString(),
                        structure.CoverageReportStructures.Sum(c => c.CoveredNumberOfTypes).ToString(),
                        structure.CoverageReportStructures.Sum(c => c.NumberOfTypes).ToString(),
                        structure.CoverageReportStructures.Sum(s => s.CoveredMethodCount).ToString(),
                        structure.CoverageReportStructures.Sum(s => s.MethodCount).ToString());

                    xmlWriter.WriteStartElement("Modules");

                    foreach (var module in structure.CoverageReportStructures)
                    {
                        xmlWriter.WriteStartElement("Module");
                        xmlWriter.WriteAttributeString("hash", module.Hash);

                        writeSummary(xmlWriter, module.SequencePointCount.ToString(),
                            module.CoveredSequencePointCount.ToString(),
                            calculateCoverage(module.CoveredSequencePointCount, module.SequencePointCount).ToString(),
                            module.CoveredNumberOfTypes.ToString(), module.NumberOfTypes.ToString(),
                            module.CoveredMethodCount.ToString(), module.MethodCount.ToString());

                        xmlWriter.WriteElementString("ModulePath", module.ModulePath.AbsolutePath);
                        // The module time is written as an XML dateTime in UTC form.
                        xmlWriter.WriteElementString("ModuleTime",
                            XmlConvert.ToString(module.Time, XmlDateTimeSerializationMode.Utc));
                        xmlWriter.WriteElementString("ModuleName", module.Name);

                        xmlWriter.WriteStartElement("Files");
                        // If several file entries share a UniqueId, only the first produces a File
                        // element. The set tracks every uid written, and previousUniqueId also
                        // skips a repeat of the uid just written.
                        var accesedUniqueIds = new HashSet<ulong>();
                        uint previousUniqueId = 0;
                        foreach (var file in module.Files)
                        {
                            if (!accesedUniqueIds.Contains(file.Value.UniqueId) &&
                                file.Value.UniqueId != previousUniqueId)
                            {
                                previousUniqueId = file.Value.UniqueId;
                                xmlWriter.WriteStartElement("File");
                                xmlWriter.WriteAttributeString("uid", file.Value.UniqueId.ToString());
                                // fullPath is the mapped path, the same key
                                // mapCurrentCoverageToTheReportStructure uses to look up line
                                // coverage.
                                xmlWriter.WriteAttributeString("fullPath", file.Value.MappedToPath);
                                xmlWriter.WriteEndElement();
                                accesedUniqueIds.Add(file.Value.UniqueId);
                            }
                        }

                        // Closes Files before Classes opens, so the two are siblings under Module.
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteStartElement("Classes");
                        foreach (var type in module.Types)
                        {
                            xmlWriter.WriteStartElement("Class");

                            // A class summary counts the class itself as one class, visited when
                            // it has covered methods.
                            writeSummary(xmlWriter, type.SequencePointCount.ToString(),
                                type.CoveredSequencePointCount.ToString(),
                                calculateCoverage(type.CoveredSequencePointCount, type.SequencePointCount).ToString(),
                                type.HasCoveredMethods ? "1" : "0", "1", type.CoveredMethodCount.ToString(),
                                type.MethodCount.ToString());

                            xmlWriter.WriteElementString("FullName", type.Name);

                            xmlWriter.WriteStartElement("Methods");

                            foreach (var method in type.Methods)
                            {
                                writeMethod(xmlWriter, method);
                            }

                            // These two calls close Methods and then Class, in that order.
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteEndElement();
                        }

                        // These close Classes and then Module; the pair after the module loop
                        // closes Modules and CoverageSession.
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteEndElement();
                    }

                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndDocument();
                }
            }
        }

        /// <summary>
        /// Writes one Method element in a fixed order: attributes, a summary, the metadata token,
        /// name and file reference, then SequencePoints, an empty BranchPoints and the MethodPoint.
        /// </summary>
        private static void writeMethod(XmlWriter writer, CoverageReportStructure.CoverageReportMethod coverageReportMethod)
        {
            writer.WriteStartElement("Method");
            // bool.ToString yields True or False, so ToLower gives the lowercase true and false
            // spellings that XML booleans use.
            writer.WriteAttributeString("visited", coverageReportMethod.HasCoveredSequencePoints.ToString().ToLower());
            writer.WriteAttributeString("cyclomaticComplexity", "0");
            writer.WriteAttributeString("nPathComplexity", "0");
            // This attribute is fixed at 0, while the nested Summary carries the computed sequence
            // coverage.
            writer.WriteAttributeString("sequenceCoverage", "0");
            writer.WriteAttributeString("branchCoverage", "0");
            writer.WriteAttributeString("crapScore", "0");
            writer.WriteAttributeString("isConstructor", coverageReportMethod.IsConstructor.ToString().ToLower());
            writer.WriteAttributeString("isStatic", coverageReportMethod.IsStatic.ToString().ToLower());
            writer.WriteAttributeString("isGetter", coverageReportMethod.IsGetter.ToString().ToLower());
            writer.WriteAttributeString("isSetter", coverageReportMethod.IsSetter.ToString().ToLower());

            // At method level the class counts are 0 of 0, and the method counts are 1 of 1 when
            // it has covered points, otherwise 0 of 1.
            writeSummary(writer, coverageReportMethod.SequencePointCount.ToString(),
                coverageReportMethod.CoveredSequencePointCount.ToString(),
                calculateCoverage(coverageReportMethod.CoveredSequencePointCount,
                    coverageReportMethod.SequencePointCount).ToString(), "0", "0",
                coverageReportMethod.HasCoveredSequencePoints ? "1" : "0", "1");

            writer.WriteElementString("MetadataToken", coverageReportMethod.MetadataToken);
            writer.WriteElementString("Name", coverageReportMethod.Name);
            writer.WriteStartElement("FileRef");
            // Only the method's first file is referenced, by uid.
            writer.WriteAttributeString("uid", coverageReportMethod.FirstFileUniqueId.ToString());
            writer.WriteEndElement();

            writeSequencePoints(writer, coverageReportMethod);

            // BranchPoints is always emitted empty, consistent with the zero branch counts in
            // every summary.
            writer.WriteStartElement("BranchPoints");
            writer.WriteEndElement();

            writeMethodPoint(writer, coverageReportMethod);

            writer.WriteEndElement();
        }

        /// <summary>
        /// The method point copies the position of the first sequence point when the method has
        /// one. Otherwise only vc fixed at 0, the id, the ordinal and the offset are written, with
        /// no xsi:type.
        /// </summary>
        private static void writeMethodPoint(XmlWriter writer, CoverageReportStructure.CoverageReportMethod coverageReportMethod)
        {
            writer.WriteStartElement("MethodPoint");
            if (coverageReportMethod.HasSequencePoint)
            {
                writer.WriteAttributeString("xsi", "type", null, "SequencePoint");
                writer.WriteAttributeString("vc", coverageReportMethod.HasCoveredSequencePoints ? "1" : "0");
                writer.WriteAttributeString("uspid", coverageReportMethod.SequencePointUniqueId.ToString());
                writer.WriteAttributeString("ordinal", coverageReportMethod.SequencePointOrdinal.ToString());
                writer.WriteAttributeString("offset", coverageReportMethod.SequencePointOffset.ToString());
                // First throws on an empty sequence, so this branch relies on HasSequencePoint
                // being true only when SequencePoints has an entry.
                var sequencePoint = coverageReportMethod.SequencePoints.First();
                writer.WriteAttributeString("sl", sequencePoint.LineNumber.ToString());
                writer.WriteAttributeString("sc", sequencePoint.StartColumn.ToString());
                writer.WriteAttributeString("el", sequencePoint.LineEndNumber.ToString());
                writer.WriteAttributeString("ec", sequencePoint.EndColumn.ToString());
                writer.WriteAttributeString("bec", "0");
                writer.WriteAttributeString("bev", "0");
                writer.WriteAttributeString("fileid", sequencePoint.FileUniqueId.ToString());
            }
            else
            {
                writer.WriteAttributeString("vc", "0");
                writer.WriteAttributeString("uspid", coverageReportMethod.SequencePointUniqueId.ToString());
                writer.WriteAttributeString("ordinal", coverageReportMethod.SequencePointOrdinal.ToString());
                writer.WriteAttributeString("offset", coverageReportMethod.SequencePointOffset.ToString());
            }

            writer.WriteEndElement();
        }

        private static void writeSequencePoints(XmlWriter writer, CoverageReportStructure.CoverageReportMethod coverageReportMethod)
        {
            writer.WriteStartElement("SequencePoints");

            foreach (var sequencePoint in coverageReportMethod.SequencePoints)
            {
                writer.WriteStartElement("SequencePoint");
                // vc is 1 or 0, taken from the Covered flag set by
                // mapCurrentCoverageToTheReportStructure rather than from a count of visits.
                writer.WriteAttributeString("vc", sequencePoint.Covered ? "1" : "0");
                writer.WriteAttributeString("uspid", sequencePoint.Id.ToString());
                writer.WriteAttributeString("ordinal", sequencePoint.Ordinal.ToString());
                writer.WriteAttributeString("offset", sequencePoint.Offset.ToString());
                writer.WriteAttributeString("sl", sequencePoint.LineNumber.ToString());
                writer.WriteAttributeString("sc", sequencePoint.StartColumn.ToString());
                writer.WriteAttributeString("el", sequencePoint.LineEndNumber.ToString());
                writer.WriteAttributeString("ec", sequencePoint.EndColumn.ToString());
                writer.WriteAttributeString("bec", "0");
                writer.WriteAttributeString("bev", "0");
                writer.WriteAttributeString("fileid", sequencePoint.FileUniqueId.ToString());
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Returns false for a null component list; null components and null build outputs are
        /// skipped by the null-conditional chain.
        /// </summary>
        private static bool isTheCoverageReportStructureAvailable(ISnapshot snapshot)
        {
            var snapshotComponents = snapshot.SnapshotComponents;

            return snapshotComponents != null && snapshotComponents.Any(sn =>
            {
                return sn?.PrimaryBuildOutput?.CoverageReportStructure != null;
            });
        }

        /// <summary>
        /// Each code member's line coverage array is indexed from 0, so entry i describes line i +
        /// 1. Members with an empty array add nothing.
        /// </summary>
        private static void extractLineCoverageForCodeMembers(ISnapshot snapshot, IModelDataStore dataStore, Dictionary<string, Dictionary<int, bool>> dictionaryOfCoverage)
        {
            foreach (var snapshotComponent in snapshot.SnapshotComponents)
            {
                foreach (var codeMember in snapshotComponent.Members.OfType<CodeMember>())
                {
                    var modelCodeMember = dataStore.GetCodeMemberById(codeMember.Id);

                    var lineCoverage = dataStore.CoverageDatabase.GetLineCoverageForCodeMember(modelCodeMember);

                    if (lineCoverage.Length > 0)
                    {
                        var dataCoveredByTheMemberCode = new Dictionary<int, bool>();

                        for (int i = 0; i < lineCoverage.Length; i++)
                        {
                            var memberCoveragePoints = lineCoverage[i];

                            // Null entries are left out, so sequence points on those lines are
                            // later left uncovered.
                            if (memberCoveragePoints != null)
                            {
                                // A line counts as covered when at least one of its points comes
                                // from a test that is not removed; a line hit only by removed
                                // tests is stored as false. Each i is added once, so Add never
                                // sees a duplicate key here.
                                dataCoveredByTheMemberCode.Add(i + 1, memberCoveragePoints.Any(p => !p.Test.IsRemoved));
                            }
                        }

                        // When several members share a file, the flags are ORed for lines present
                        // in both, and lines not yet present for that path are added.
                        if (dictionaryOfCoverage.ContainsKey(codeMember.FilePath.AbsolutePath))
                        {
                            foreach (var key in dataCoveredByTheMemberCode.Keys)
                            {
                                if (dictionaryOfCoverage[codeMember.FilePath.AbsolutePath].ContainsKey(key))
                                {
                                    dictionaryOfCoverage[codeMember.FilePath.AbsolutePath][key] = dictionaryOfCoverage[codeMember.FilePath.AbsolutePath][key] || dataCoveredByTheMemberCode[key];
                                }
                                else
                                {
                                    dictionaryOfCoverage[codeMember.FilePath.AbsolutePath].Add(key, dataCoveredByTheMemberCode[key]);
                                }
                            }
                        }
                        else
                        {
                            // The first member seen for a path stores its own dictionary, and
                            // later members with the same path merge into it.
                            dictionaryOfCoverage.Add(codeMember.FilePath.AbsolutePath, dataCoveredByTheMemberCode);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites every sequence point's Covered flag from the line dictionary, matching by the
        /// file's mapped path and the point's start line.
        /// </summary>
        private static void mapCurrentCoverageToTheReportStructure(CoverageReportSet structure, Dictionary<string, Dictionary<int, bool>> dictionaryOfCoverage)
{
            foreach (var reportStructure in structure.CoverageReportStructures)
            {
                foreach (var sequencePoints in reportStructure.Types.SelectMany(t => t.Methods).SelectMany(m => m.SequencePoints))
                {
                    // Reset first, so a point whose file or line has no entry ends up uncovered,
                    // whatever it held before.
                    sequencePoints.Covered = false;
                    // A point's PdbDocumentId must be a key in its module's Files map, or the
                    // indexer throws.
                    var file = reportStructure.Files[sequencePoints.PdbDocumentId];

                    if (dictionaryOfCoverage.ContainsKey(file.MappedToPath))
                    {
                        var lineCoverage = dictionaryOfCoverage[file.MappedToPath];

                        // Only the start line is checked, so a point spanning several lines takes
                        // the flag of its first line.
                        if (lineCoverage.ContainsKey((int)sequencePoints.LineNumber))
                        {
                            sequencePoints.Covered = lineCoverage[(int) sequencePoints.LineNumber];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a whole percentage, truncated and clamped to 0 through 100. For example, 2 of 3
        /// gives 66.67, written as 66.
        /// </summary>
        private static int calculateCoverage(int visitedSequencePoints, int numSequencePoints) => 
            System.Math.Max(0, System.Math.Min(100, (int)(visitedSequencePoints / (float)numSequencePoints * 100)));

        /// <summary>
        /// Counts arrive already formatted as strings, and the branch, complexity and crap
        /// attributes are always written as 0.
        /// </summary>
        private static void writeSummary(XmlWriter writer, string numSequencePoints, string visitedSequencePoints,
            string sequenceCoverage,
            string visitedClasses, string numClasses, string visitedMethods, string numMethods)
        {
            writer.WriteStartElement("Summary");
            writer.WriteAttributeString("numSequencePoints", numSequencePoints);
            writer.WriteAttributeString("visitedSequencePoints", visitedSequencePoints);
            writer.WriteAttributeString("numBranchPoints", "0");
            writer.WriteAttributeString("visitedBranchPoints", "0");
            writer.WriteAttributeString("sequenceCoverage", sequenceCoverage);
            writer.WriteAttributeString("branchCoverage", "0");
            writer.WriteAttributeString("maxCyclomaticComplexity", "0");
            writer.WriteAttributeString("minCyclomaticComplexity", "0");
            writer.WriteAttributeString("maxCrapScore", "0");
            writer.WriteAttributeString("minCrapScore", "0");
            writer.WriteAttributeString("visitedClasses", visitedClasses);
            writer.WriteAttributeString("numClasses", numClasses);
            writer.WriteAttributeString("visitedMethods", visitedMethods);
            writer.WriteAttributeString("numMethods", numMethods);
            writer.WriteEndElement();
        }

        /// <summary>
        /// File name offered by default when this report is exported.
        /// </summary>
        public string DefaultFileOrDirectoryName => "OpenCover.xml";

        public ReportExportType ExportType => ReportExportType.File;
    }
}
