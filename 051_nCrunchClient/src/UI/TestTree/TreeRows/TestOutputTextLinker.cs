/*
 * Turns raw test output into LinkedOutputText, making source locations in stack-trace lines
 * clickable. Each line is first tried with the given exception wording, then with English wording.
 * If neither matches, or parsing throws, the line is added as plain text. A matched line is split
 * into three parts: the text up to the "in" marker, the file path, and the line number. The path
 * becomes a SourceFileNavigationLink unless it lies inside the workspace base path, in which case
 * the whole line is added as plain text.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Client.UI.TestTree.EmbeddedLinks;
using nCrunch.Core;
using nCrunch.Core.WorkspaceManagement;
using nCrunch.TestExecution;

namespace nCrunch.Client.UI.TestTree.TreeRows
{
    /// <summary>
    /// Adds links to stack entries for display in the output and result tree panes in the app.
    /// </summary>
    public class TestOutputTextLinker
    {
        public LinkedOutputText FormatTestOutputText(string testOutputText, ExceptionWording exceptionWording)
        {
            var linkedText = new LinkedOutputText();
            DirectoryPath workspaceBasePath = ServiceLocator.Get<IWorkspaceAllocator>().GetWorkspaceBasePath();
            
            foreach (string line in testOutputText.SplitByLineEndings())
            {
                // English is tried as a fallback, so stack lines are still parsed when the given
                // wording does not match them.
                if (!tryProcessLine(exceptionWording, line, linkedText, workspaceBasePath))
                if (!tryProcessLine(ExceptionWording.English, line, linkedText, workspaceBasePath))
                    linkedText.AppendText(line).AppendLineEnding();
            }

            return linkedText;
        }

        private bool tryProcessLine(ExceptionWording exceptionWording, string line, LinkedOutputText output, DirectoryPath workspaceBasePath)
        {
            // A candidate line must start with three spaces, the "at" word and a space, and it
            // must contain both the "in" and "line" markers.
            if (line.StartsWith("   " + exceptionWording.AtString + " ") && line.Contains(exceptionWording.LineString) && line.Contains(exceptionWording.InString))
            {
                // Any exception while parsing is swallowed, such as a bad path or a non-numeric
                // line number. The method then returns false, and the caller tries the next
                // wording or adds plain text.
                try
                {
                    addExceptionLineToOutput(line, exceptionWording, output, workspaceBasePath);
                    return true;
                }
                catch
                {
                }
            }

            return false;
        }

        private void addExceptionLineToOutput(string line, ExceptionWording exceptionWording, LinkedOutputText output, DirectoryPath workspaceBasePath)
        {
            int textStartIndex = line.IndexOf(exceptionWording.AtString) + exceptionWording.AtString.Length;
            string textWithLocationAndLineInfo = line.Substring(textStartIndex);
            int textBeforeLocationLength = textWithLocationAndLineInfo.IndexOf(exceptionWording.InString) + exceptionWording.InString.Length + (line.Length - textWithLocationAndLineInfo.Length);
            string textBeforeLocation = line.Substring(0, textBeforeLocationLength);
            string locationAndLineInfo = line.Substring(textBeforeLocationLength);

            int lineSuffixLength = locationAndLineInfo.IndexOf(exceptionWording.LineString);
            // Continuing the example, ":line " is at index 7, so the source file is "C:\x.cs".
            var sourceFile = FilePath.FromAbsolutePath(locationAndLineInfo.Substring(0, lineSuffixLength));

            // Paths inside the workspace base path get no link, and the original line is kept as
            // is.
            if (sourceFile.IsContainedInDirectory(workspaceBasePath))
            {
                output.AppendText(line).AppendLineEnding();
                return;
            }

            int lineNumber = int.Parse(removeLinkSuffix(locationAndLineInfo.Substring(lineSuffixLength), exceptionWording.LineSuffix).Substring(exceptionWording.LineString.Length));
            var link = new SourceFileNavigationLink(locationAndLineInfo, sourceFile, lineNumber, 1);

            output.AppendText(textBeforeLocation);
            // The link shows the location text and navigates to the parsed line, column 1.
            output.AppendStaticLink(link).AppendLineEnding();
        }

        private static string removeLinkSuffix(string line, string lineSuffix)
        {
            // The suffix is removed only when the text ends with it; otherwise the text is
            // returned unchanged.
            if (line.EndsWith(lineSuffix))
                return line.Substring(0, line.Length - lineSuffix.Length);
            return line;
        }
    }
}
