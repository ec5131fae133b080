/*
 * Fluent builder for output text with line endings, URL links and links to a source file position;
 * each method returns an ILinkedOutputText so calls chain.
 */
using nCrunch.Common.IO;

namespace nCrunch.Client.Model
{
    public interface ILinkedOutputText
    {
        ILinkedOutputText AppendLineEnding();
        ILinkedOutputText AppendText(string text);
        ILinkedOutputText AppendUrlLink(string url);
        ILinkedOutputText AppendSourceFileNavigationLink(string linkText, FilePath filePath, int lineNumber, int columnNumber);
        ILinkedOutputText PrependText(string text);
    }
}
