/*
 * Holds a run of text within one displayed line, mapped to the content positions from
 * ContentIndexStart to ContentIndexEnd, plus a hyperlink and a selection flag. Chunks can be split
 * at a content position, merged with the chunk after them, or copied.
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
        /// Example: start 10, end 20, split at 14 gives splitIndex 4. This chunk keeps four
        /// characters and ends at 14, and the returned chunk covers 14 to 20 with the same
        /// Hyperlink. IsSelected is not carried over.
        /// </summary>
        public TextLineChunk SplitReturningSecond(int contentSplitIndex)
        {
            var originalChunkText = ChunkText;
            var originalContentIndexEnd = ContentIndexEnd;

            var splitIndex = contentSplitIndex - ContentIndexStart;

            ChunkText = ChunkText.Substring(0, splitIndex);
            ContentIndexEnd = ContentIndexStart + splitIndex;

            return new TextLineChunk(originalChunkText.Substring(splitIndex), ContentIndexStart + splitIndex, originalContentIndexEnd) { Hyperlink = Hyperlink };
        }

        /// <summary>
        /// Keeps this chunk's start, Hyperlink and IsSelected, appends the other chunk's text and
        /// takes its end.
        /// </summary>
        public void CombineWith(TextLineChunk other)
        {
            ChunkText += other.ChunkText;
            ContentIndexEnd = other.ContentIndexEnd;
        }

        public TextLineChunk Clone()
        {
            return new TextLineChunk(ChunkText, ContentIndexStart, ContentIndexEnd) { Hyperlink = Hyperlink, IsSelected = IsSelected };
        }

        /// <summary>
        /// Both bounds are strict, so neither end position counts as inside the chunk.
        /// </summary>
        public bool Contains(int contentIndex)
        {
            return contentIndex > ContentIndexStart && contentIndex < ContentIndexEnd;
        }
    }
}
