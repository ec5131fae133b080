/*
 * Renders a coverage report structure as an indented text dump: module header, file entries, then
 * classes, methods and their sequence points. Each sequence point shows its id, line, columns and
 * the UniqueId of the matching file entry. When a file of the same name exists under
 * ..\TestAssemblies\ relative to the current directory, the dump also shows that source line with
 * a column ruler and a caret marker under the covered span.
 */
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;


namespace nCrunch.Compiler
{
    public static class CoverageReportStructureExtensions
    {
        [NotNull]
        public static string ExportToString([NotNull] this CoverageReportStructure report)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Module");
            sb.AppendLine("     ModuleName " + report.Name);
            sb.AppendLine($"     ModulePath {report.ModulePath}");
            sb.AppendLine("     ModuleHash " + report.Hash);

            report.Files.Values.ToList().ForEach(f =>
            {
                sb.AppendLine($"         File: {f}");
            });

            sb.AppendLine("     Classes");

            foreach (var type in report.Types)
            {
                sb.AppendLine("            Class");
                sb.AppendLine("                FullName " + type.Name);
                sb.AppendLine($"                NoSequencePoints {type.SequencePointCount}");
                sb.AppendLine("                Methods");

                foreach (var method in type.Methods)
                {
                    sb.AppendLine("                    Method");
                    sb.AppendLine("                        Name " + method.Name);
                    sb.AppendLine("                        SequencePoints");

                    foreach (var sequencePoint in method.SequencePoints)
                    {
                        uint fileId = 0;

                        // Finds the PdbDocumentId of the file entry whose UniqueId equals the
                        // point's file id, then reads the entry back using that id as the
                        // dictionary key. When nothing matches, foundRow has no value and FileId
                        // is written as 0.
                        var foundRow = report.Files.Where(c => c.Value.UniqueId == sequencePoint.FileUniqueId)?.Select(c => c.Value?.PdbDocumentId)?.FirstOrDefault();
                        if (foundRow.HasValue)
                        {
                            fileId = report.Files[foundRow.Value].UniqueId;
                        }

                        sb.AppendLine($"                            SequencePoint {sequencePoint.Id}");
                        sb.AppendLine($"                                LineNumber - {sequencePoint.LineNumber}");
                        sb.AppendLine($"                                StartColumn - {sequencePoint.StartColumn}");
                        sb.AppendLine($"                                EndColumn - {sequencePoint.EndColumn}");
                        sb.AppendLine($"                                FileId - {fileId}");

                        if (foundRow.HasValue)
                        {
                            var file = FilePath.FromAbsoluteOrRelativePath(report.Files[foundRow.Value].File);
                            // Only the file name is kept, so the source is read from the
                            // TestAssemblies folder and not from the path stored in the report.
                            var pathToTestTarget = FilePath.FromAbsoluteOrRelativePath("..\\TestAssemblies\\" + file.GetFileName());
                            if (pathToTestTarget.Exists())
                            {
                                var fileContents = pathToTestTarget.ReadContentAsString(Encoding.UTF8);
                                var fileLines = fileContents.SplitByLineEndings();

                                // LineNumber is 1-based, so the line is read at index LineNumber -
                                // 1.
                                if (sequencePoint.LineNumber < (uint)fileLines.Length)
                                {
                                    // The same prefix starts the ruler, the source line and the
                                    // marker, so the three rows line up column for column.
                                    var prefix = @"                                  |";
                                    sb.Append(prefix);

                                    var sourceLine = fileLines[sequencePoint.LineNumber - 1];

                                    // The ruler prints the last digit of each 1-based column, e.g.
                                    // a 12-character line gives 123456789012.
                                    for (int i = 1; i <= sourceLine.Length; i++)
                                    {
                                        sb.Append(i % 10);
                                    }

                                    sb.AppendLine();

                                    sb.Append(prefix);

                                    sb.AppendLine(sourceLine);

                                    sb.Append(prefix);
                                    // Places carets at StartColumn and EndColumn with dashes
                                    // between them. For example, StartColumn 5 and EndColumn 9
                                    // give four spaces, ^, three dashes and ^, so the carets sit
                                    // in columns 5 and 9.
                                    sb.AppendLine(new string(' ', (int)sequencePoint.StartColumn - 1) + @"^" + new string('-', (int)(sequencePoint.EndColumn - sequencePoint.StartColumn) - 1) + @"^");
                                }
                            }
                        }
                    }
                }
            }

            return sb.ToString();
        }

    }
}
