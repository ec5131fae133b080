/*
 * Turns raw test output into LinkedOutputText. Each line is copied as plain text, except
 * stack-frame lines, which are split into the method description and a clickable link to the
 * source file and line. If parsing a frame line throws, that line is copied unchanged instead.
 */
namespace nCrunch.VSAddIn.UI.TestTree.TreeRows
{
    using nCrunch.VSAddIn.UI.TestTree.EmbeddedLinks;
    using nCrunch.Common;
    using nCrunch.Common.IO;
    using nCrunch.Core.WorkspaceManagement;
    using nCrunch.TestExecution;
    using ncrunch.Resources;

    public class TestOutputTextLinker
    {
        public LinkedOutputText FormatTestOutputText(string testOutputText, ExceptionWording exceptionWording)
        {
            var outputText = new LinkedOutputText();
            var workspaceBasePath = ServiceLocator.Get<IWorkspaceAllocator>().GetWorkspaceBasePath();

            foreach (var line in testOutputText.SplitByLineEndings())
            {
                // A frame line must start with the at-wording surrounded by ResTestTree.Space, and
                // must also contain both the line-wording and the in-wording.
                if (line.StartsWith(ResTestTree.Space + exceptionWording.AtString + ResTestTree.Space) && 
                    line.Contains(exceptionWording.LineString) && 
                    line.Contains(exceptionWording.InString))
                {
                    try
                    {
                        addMethodSourceFileLineReference(line, exceptionWording, outputText, workspaceBasePath);
                    }
                    catch
                    {
                        outputText.AppendText(line).AppendLineEnding();
                    }
                }
                else
                {
                    outputText.AppendText(line).AppendLineEnding();
                }
            }

            return outputText;
        }

        private void addMethodSourceFileLineReference(string outputLine, ExceptionWording exceptionWording, LinkedOutputText outputText, DirectoryPath workspaceBasePath)
        {
            var methodDescriptionPosition = outputLine.IndexOf(exceptionWording.AtString) + exceptionWording.AtString.Length;
            var descriptionOnwards = outputLine.Substring(methodDescriptionPosition);

            var sourceFilePositionStart = descriptionOnwards.IndexOf(exceptionWording.InString) + exceptionWording.InString.Length + (outputLine.Length - descriptionOnwards.Length);
            var methodDescription = outputLine.Substring(0, sourceFilePositionStart);
            var sourcePathOnwards = outputLine.Substring(sourceFilePositionStart);

            sourceFilePositionStart = sourcePathOnwards.IndexOf(exceptionWording.LineString);
            var sourceFilePath = FilePath.FromAbsolutePath(sourcePathOnwards.Substring(0, sourceFilePositionStart));
            // A frame whose file lies inside the workspace base path is copied as plain text with
            // no link.
            if (sourceFilePath.IsContainedInDirectory(workspaceBasePath))
            {
                outputText.AppendText(outputLine).AppendLineEnding();
                return;
            }

            var lineSuffix = removeLineSuffix(sourcePathOnwards.Substring(sourceFilePositionStart), exceptionWording.LineSuffix);
            // The line number is parsed from the text after the line-wording, so " 12" becomes 12.
            // A parse failure throws to the caller's catch, and because nothing is appended before
            // this point, no partial line is left in the output.
            var lineNumber = int.Parse(lineSuffix.Substring(exceptionWording.LineString.Length));
            var link = new SourceFileNavigationLink(sourcePathOnwards, sourceFilePath, lineNumber);

            outputText.AppendText(methodDescription);
            outputText.AppendStaticLink(link).AppendLineEnding();
        }

        private static string removeLineSuffix(string path, string lineSuffix)
        {
            return path.EndsWith(lineSuffix) ? path.Substring(0, path.Length - lineSuffix.Length) : path;
        }
    }
}
