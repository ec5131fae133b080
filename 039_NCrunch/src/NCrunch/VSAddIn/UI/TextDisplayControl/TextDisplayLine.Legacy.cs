/*
 * Holds the chunks of one display line and draws them with GDI+. Selection backgrounds come from
 * the chunks as given. Text comes from merged copies in which neighbouring chunks with the same
 * hyperlink are joined, so selection splits do not break runs of text. Regions for both lists are
 * measured once, on the first draw call, at the top position given then; DoPaint builds a new
 * instance per line on every paint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace NCrunch.VSAddIn.UI.TextDisplayControl
{
    public class TextDisplayLine
    {
        private IList<TextLineChunk> chunks;
        /// <summary>
        /// Clones of the chunks, merged where neighbours share the same Hyperlink reference,
        /// including both being null.
        /// </summary>
        private IList<TextLineChunk> processedChunks;
        private StringFormat stringFormat;
        private bool isRegionsCalculated;

        /// <summary>
        /// One region per original chunk, used for selection backgrounds.
        /// </summary>
        private Region[] regions;
        /// <summary>
        /// One region per merged chunk, used for text.
        /// </summary>
        private Region[] linkRegions;

        public TextDisplayLine(IList<TextLineChunk> chunks)
        {
            this.chunks = chunks;
        }

        public IList<TextLineChunk> Chunks
        {
            get { return chunks; }
        }

        private void calculateRegions(Graphics graphics, TextDisplayPalette palette, float top, float lineHeight)
        {
            if (isRegionsCalculated)
            {
                return;
            }

            regions = calculateRegions(chunks, graphics, palette, top, lineHeight);
            // Cloning keeps CombineWith from changing the chunks used for selection.
            processedChunks = chunks.Select(clone).ToList();

            for (var i = 1; i < processedChunks.Count;)
            {
                var chunk = processedChunks[i];
                if (chunk.Hyperlink == processedChunks[i - 1].Hyperlink)
                {
                    processedChunks[i - 1].CombineWith(chunk);
                    processedChunks.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }

            linkRegions = calculateRegions(processedChunks, graphics, palette, top, lineHeight);
            isRegionsCalculated = true;
        }

        /// <summary>
        /// Concatenates the chunk texts into one string with one character range per chunk and
        /// measures all ranges in a single call. The layout rectangle has unbounded width, so the
        /// line never wraps. The StringFormat is kept in a field, and DrawText reuses the last one
        /// built.
        /// </summary>
        private Region[] calculateRegions(IList<TextLineChunk> chunks, Graphics graphics, TextDisplayPalette palette, float top, float lineHeight)
        {
            List<CharacterRange> characterRanges = new List<CharacterRange>();
            int characterStart = 0;
            string line = string.Empty;

            foreach (TextLineChunk chunk in chunks)
            {
                characterRanges.Add(new CharacterRange(characterStart, chunk.ChunkText.Length));
                characterStart += chunk.ChunkText.Length;
                line += chunk.ChunkText;
            }

            stringFormat = new StringFormat(StringFormatFlags.MeasureTrailingSpaces);
            stringFormat.SetMeasurableCharacterRanges(characterRanges.ToArray());

            return graphics.MeasureCharacterRanges(line, palette.PrimaryFont, new RectangleF(0, top, float.MaxValue, lineHeight), stringFormat);
        }

        public void DrawSelection(Graphics graphics, TextDisplayPalette palette, float top, float lineHeight)
        {
            calculateRegions(graphics, palette, top, lineHeight);

            for (var i = 0; i < Math.Min(chunks.Count, regions.Length); i++)
            {
                if (chunks[i].IsSelected)
                {
                    var rectangleF = regions[i].GetBounds(graphics);
                    // Fills the full line height, starting one pixel right of the measured left
                    // and two pixels wider.
                    graphics.FillRectangle(palette.SelectionBrush, rectangleF.Left + 1, top, rectangleF.Width + 2, lineHeight);
                }
            }
        }

        public void DrawText(Graphics graphics, TextDisplayPalette palette, float top, float lineHeight)
        {
            calculateRegions(graphics, palette, top, lineHeight);

            // Merging only shrinks the list, so the bound comes out as the merged chunk count.
            for (var i = 0; i < Math.Min(chunks.Count, linkRegions.Length); i++)
            {
                var rectangleF = linkRegions[i].GetBounds(graphics);
                rectangleF.Width += 5;
                // Linked runs use the underlined hyperlink font and brush; the others use the
                // primary font and foreground brush.
                if (processedChunks[i].Hyperlink == null)
                {
                    graphics.DrawString(processedChunks[i].ChunkText, palette.PrimaryFont, palette.ForegroundBrush, rectangleF, stringFormat);
                }
                else
                {
                    graphics.DrawString(processedChunks[i].ChunkText, palette.HyperlinkFont, palette.HyperlinkBrush, rectangleF, stringFormat);
                }
            }
        }

        private static TextLineChunk clone(TextLineChunk chunk)
        {
            return chunk.Clone();
        }
    }
}
