namespace NCrunch.VSAddIn.UI.TextDisplayControl
{
    /// <summary>
    /// Encapsulates a <see cref="TextLine"/> object, where every portion of that text has a character-index in the parent content.
    /// </summary>
    public partial class TextLineChunk
    {
        private string chunkText;
        private int contentIndexStart;
        private int contentIndexEnd;
        private bool isSelected;
        private Hyperlink hyperlink;

        public string ChunkText
        {
            get
            {
                return chunkText;
            }
        }

        private void SetChunkText(string value)
        {
            chunkText = value;
        }

        /// <summary>
        /// Gets the index of the first character within the contained chunk text located in the overall parent content.
        /// </summary>
        public int ContentIndexStart
        {
            get
            {
                return contentIndexStart;
            }
        }

        private void SetContentIndexStart(int value)
        {
            contentIndexStart = value;
        }

        /// <summary>
        /// Gets the index of the last character within the text located in the overall parent content.
        /// </summary>
        public int ContentIndexEnd
        {
            get
            {
                return contentIndexEnd;
            }
        }

        private void SetContentIndexEnd(int value)
        {
            contentIndexEnd = value;
        }

        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                isSelected = value;
            }
        }

        public Hyperlink Hyperlink
        {
            get
            {
                return hyperlink;
            }
            set
            {
                hyperlink = value;
            }
        }

        /// <summary>
        /// Splits the chunk in a position relative to the parent content, updating this chunk and returning a new second section.  The split is based on the overall content index, not the position within the chunk.
        /// </summary>
        /// <param name="contentSplitIndex">The content split index.</param>
        public TextLineChunk SplitReturningSecond(int contentSplitIndex)
        {
            string originalText = ChunkText;
            int originalEnd = ContentIndexEnd;

            // The split index is relative to the parent content, so it is converted to an offset
            // within this chunk. Example: a chunk starting at 10 split at 14 gives offset 4. The
            // offset must lie between 0 and the text length, or Substring throws.
            int splitOffset = contentSplitIndex - ContentIndexStart;
            // This chunk is shortened in place and keeps the first part, so its start index stays
            // the same.
            SetChunkText(ChunkText.Substring(0, splitOffset));
            SetContentIndexEnd(ContentIndexStart + splitOffset);

            // The second chunk starts where this one now ends and keeps the end this chunk had
            // before the split.
            TextLineChunk secondChunk = new TextLineChunk(originalText.Substring(splitOffset), ContentIndexStart + splitOffset, originalEnd);
            // The hyperlink is shared with the new chunk, but the selection state is not copied.
            secondChunk.Hyperlink = this.Hyperlink;

            return secondChunk;
        }

        /// <summary>
        /// Appends the other chunk's text and takes its end index. The other chunk is assumed to
        /// come directly after this one, and its hyperlink and selection state are ignored.
        /// </summary>
        public void CombineWith(TextLineChunk other)
        {
            SetChunkText(ChunkText + other.ChunkText);
            SetContentIndexEnd(other.ContentIndexEnd);
        }

        public TextLineChunk Clone()
        {
            TextLineChunk clone = new TextLineChunk(ChunkText, ContentIndexStart, ContentIndexEnd);
            clone.Hyperlink = this.Hyperlink;
            clone.IsSelected = IsSelected;
            return clone;
        }

        public bool Contains(int contentIndex)
        {
            // A chunk's own start index is excluded, so a chunk starting at 5 and ending at 9
            // contains only 6, 7 and 8.
            if (contentIndex <= ContentIndexStart)
            {
                return false;
            }

            return contentIndex < ContentIndexEnd;
        }
    }
}
