/*
 * Represents a run of line text tied to a range of content offsets; it can be split at an offset,
 * merged with a following chunk or copied, and it carries a selection flag and an optional
 * hyperlink.
 */
using nCrunch.Client.UI;

namespace nCrunch.VSAddIn.UI.TextDisplayControl
{
    public class TextLineChunk
    {
        public TextLineChunk(string chunkText, int contentIndexStart, int contentIndexEnd)
        {
            ChunkText = chunkText;
            ContentIndexStart = contentIndexStart;
            ContentIndexEnd = contentIndexEnd;
        }

        public string ChunkText { get; private set; }
        public int ContentIndexStart { get; private set; }
        public int ContentIndexEnd { get; private set; }
        public bool IsSelected { get; set; }
        public Hyperlink Hyperlink { get; set; }

        /// <summary>
        /// Shortens this chunk to the text before contentSplitIndex and returns the rest as a new
        /// chunk that shares the hyperlink; IsSelected is not copied. Example: "abcdef" over 10 to
        /// 16 split at 13 keeps "abc" over 10 to 13 and returns "def" over 13 to 16. The split
        /// index must lie within the chunk's offsets, or Substring throws.
        /// </summary>
        public TextLineChunk SplitReturningSecond(int contentSplitIndex)
        {
            string secondChunkText = ChunkText;
            int originalEndIndex = ContentIndexEnd;

            int localSplitIndex = contentSplitIndex - ContentIndexStart;

            ChunkText = ChunkText.Substring(0, localSplitIndex);
            ContentIndexEnd = ContentIndexStart + localSplitIndex;

            string secondChunkString = secondChunkText.Substring(localSplitIndex);
            int secondChunkIndex = ContentIndexStart + localSplitIndex;

            return new TextLineChunk(secondChunkString, secondChunkIndex, originalEndIndex) { Hyperlink = Hyperlink };
        }

        /// <summary>
        /// Appends the other chunk's text and takes its end offset without checking that the two
        /// are adjacent; this chunk's hyperlink and selection stay as they were.
        /// </summary>
        public void CombineWith(TextLineChunk other)
        {
            ChunkText += other.ChunkText;
            ContentIndexEnd = other.ContentIndexEnd;
        }

        public TextLineChunk Clone()
        {
            return new TextLineChunk(ChunkText, ContentIndexStart, ContentIndexEnd) { Hyperlink = Hyperlink, IsSelected = IsSelected};
        }

        public bool Contains(int contentIndex)
        {
            // Both bounds are exclusive, so an index equal to the start or end is outside; for 10
            // to 16 only 11 through 15 match.
            return contentIndex > ContentIndexStart && contentIndex < ContentIndexEnd;
        }
    }
}
