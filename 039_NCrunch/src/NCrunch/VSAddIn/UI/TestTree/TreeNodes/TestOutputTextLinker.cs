/*
 * Converts raw test output into linked text, turning stack-trace lines that match the given
 * ExceptionWording into links to a source file and line. Output longer than 200,000 characters is
 * cut to that length, and a message with a link for showing all output is added at the end. Each
 * line is handled on its own; a matching line is kept as plain text if its path lies under the
 * workspace base path or if parsing it throws.
 */
using System;
using nCrunch.Common;
using nCrunch.TestExecution;
using nCrunch.VSAddIn.UI.TestTree.EmbeddedLinks;

namespace nCrunch.VSAddIn.UI.TestTree.TreeNodes
{
    public class TestOutputTextLinker
    {
        public LinkedOutputText FormatTestOutputText(string testOutputText, ExceptionWording exceptionWording)
        {
            var result = new LinkedOutputText();
            bool isTruncated = false;

            if (testOutputText.Length > 200000)
            {
                testOutputText = testOutputText.Substring(0, 200000);
                isTruncated = true;
            }

            var workspacePath = nCrunch.Core.WorkspaceManagement.WorkspaceAllocator.GetWorkspaceBasePath();

            foreach (var line in testOutputText.SplitByLineEndings())
            {
                // A line counts as a stack frame only if it starts with the message prefix, then
                // AtString and a space, and also contains both LineString and InString.
                if (line.StartsWith(Strings.TESTOUTPUTTEXTLINKER_TEST_MESSAGE + exceptionWording.AtString + " ")
                    && line.Contains(exceptionWording.LineString) && line.Contains(exceptionWording.InString))
                {
                    try
                    {
                        addLineAsTextOrLink(line, exceptionWording, result, workspacePath);
                    }
                    catch
                    {
                        result.AddText(line).AddLineEnding();
                    }
                }
                else
                {
                    result.AddText(line).AddLineEnding();
                }
            }

            if (isTruncated)
                addTruncationMessageWithAllOutputLink(result);

            return result;
        }

        private void addTruncationMessageWithAllOutputLink(LinkedOutputText result)
        {
            result.AddText(Strings.TESTOUTPUTTEXTLINKER_MESSAGE_OUTPUT_TRUNC).AddStaticLink(new ShowAllTestOutputLink()).AddLineEnding().AddLineEnding();
        }

        private void addLineAsTextOrLink(string line, ExceptionWording exceptionWording, LinkedOutputText result, string workspaceRootPath)
        {
            int index = line.IndexOf(exceptionWording.InString) + exceptionWording.InString.Length;
            string pre = line.Substring(0, index);
            string post = line.Substring(index);
            index = post.IndexOf(exceptionWording.LineString);
            string file = post.Substring(0, index);

            if (file.StartsWith(workspaceRootPath, StringComparison.InvariantCultureIgnoreCase))
            {
                result.AddText(line).AddLineEnding();
                return;
            }

            // LineSuffix is removed once from the end if present, so int.Parse gets only the text
            // after LineString; text that is not a number throws, and the caller then writes the
            // line unlinked.
            string lineNumberPart = stripFinalCharsIfEqual(post.Substring(index), exceptionWording.LineSuffix);

            int lineNumber = int.Parse(lineNumberPart.Substring(exceptionWording.LineString.Length));
            var link = new SourceFileNavigationLink(post, file, lineNumber);
            result.AddText(pre).AddStaticLink(link).AddLineEnding();
        }

        private static string stripFinalCharsIfEqual(string source, string toRemove)
        {
            // An empty toRemove matches every source, and removing zero characters returns the
            // source unchanged.
            if (source.EndsWith(toRemove))
                return source.Substring(0, (source.Length - toRemove.Length));
            return source;
        }
    }
}
