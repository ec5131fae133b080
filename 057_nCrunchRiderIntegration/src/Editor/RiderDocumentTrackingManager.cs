using nCrunch.Common;
using nCrunch.Client;
using nCrunch.Core.ChangeTracking;

namespace nCrunch.RiderIntegration.Editor
{
    public class RiderDocumentTrackingManager : IDocumentTrackingManager
    {
        /// <summary>
        /// Returns null for content of any other editor type, so callers must handle a null map.
        /// </summary>
        public DocumentLineMap CreateDocumentLineMap(UpdatedEditorContent updatedContentInLines)
        {
            var riderUpdatedContent = updatedContentInLines as RiderUpdatedEditorContent;
            if (riderUpdatedContent == null)
                return null;

            var documentLineMap = new DocumentLineMap(riderUpdatedContent.OldNumberOfLines, riderUpdatedContent.NumberOfLines);
            int offsetCounter = 0;
            int offsetLine = 0;

            // Walks old lines, adding each length plus the width of the line ending that follows it
            // in the old content ("\r\n" two; "\r", "\n" or the end of the text one), until the
            // running total passes the edit offset; that line index is where the edit begins.
            // Example: "ab\r\ncd" gives totals 4 and 7, so offset 5 maps to line 1.
            for (int i = 0; i < riderUpdatedContent.SplitOldContent.Length; i++)
            {
                offsetCounter += riderUpdatedContent.SplitOldContent[i].Length;
                offsetCounter += string.CompareOrdinal(riderUpdatedContent.OldContent, offsetCounter, "\r\n", 0, 2) == 0 ? 2 : 1;
                if (offsetCounter > riderUpdatedContent.Offset)
                {
                    offsetLine = i;
                    break;
                }
            }

            // A fragment splitting into n parts spans n-1 line breaks, so "x" shifts nothing and
            // "a\nb" inserts one line.
            if (riderUpdatedContent.NewFragment.Length > 0)
                documentLineMap.MapInsert(offsetLine, riderUpdatedContent.NewFragment.SplitByLineEndings().Length - 1);

            if (riderUpdatedContent.OldFragment.Length > 0)
                documentLineMap.MapDeletion(offsetLine, riderUpdatedContent.OldFragment.SplitByLineEndings().Length - 1);


            return documentLineMap;
        }

        public int SetInitialContent(string[] contentInLines)
        {
            return contentInLines.Length;
        }
    }
}
