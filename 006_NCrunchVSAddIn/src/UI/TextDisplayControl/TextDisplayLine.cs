/*
 * Draws one wrapped line of the display, made of chunks that each carry text, a selected flag and
 * an optional hyperlink. On the first draw call it measures every chunk's region with GDI+
 * character ranges. It also builds a copy in which adjacent chunks with the same hyperlink are
 * merged, so selection is painted per chunk while text is drawn per merged run. The regions are
 * cached, so the top and line height given to the first draw call fix them for later calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.TextDisplayControl
{
    public class TextDisplayLine
    {
        private readonly IList<TextLineChunk> _chunks;

        /// <summary>
        /// Clones of the chunks, so merging never changes the originals that DrawSelection reads.
        /// </summary>
        private IList<TextLineChunk> _combinedChunks;
        private StringFormat _stringFormat;
        private bool _chunkDimensionsComputed;
        private Region[] _chunkRegions;
        private Region[] _combinedChunkRegions;

        /// <summary>
        /// Static, so all lines share one lazily resolved service.
        /// </summary>
        private static IUIScaling _uiScaling;

        public TextDisplayLine(IList<TextLineChunk> chunks)
        {
            _chunks = chunks;
        }

        public IList<TextLineChunk> Chunks => _chunks;

        public IUIScaling UiScaling => _uiScaling ?? (_uiScaling = ServiceLocator.Get<IUIScaling>());

        private void ensureChunkDimensionsAreComputed(Graphics graphics, TextDisplayPalette palette, float top, float lineHeight)
        {
            if (_chunkDimensionsComputed)
                return;

            _chunkRegions = getRegionsForChunks(_chunks, graphics, palette, top, lineHeight);
            _combinedChunks = _chunks.Select(c => c.Clone()).ToList();

            // Merges neighbours whose Hyperlink compares equal with ==, including two null ones:
            // plain, plain, link A, link A, plain becomes plain, link A, plain. Only advances when
            // no merge happened, so runs of any length collapse.
            int i = 1;
            while (i < _combinedChunks.Count)
            {
                var thisChunk = _combinedChunks[i];

                if (thisChunk.Hyperlink == _combinedChunks[i-1].Hyperlink)
                {
                    _combinedChunks[i-1].CombineWith(thisChunk);
                    _combinedChunks.RemoveAt(i);
                }
                else
                    i++;
            }

            _combinedChunkRegions = getRegionsForChunks(_combinedChunks, graphics, palette, top, lineHeight);

            _chunkDimensionsComputed = true;
        }

        private Region[] getRegionsForChunks(IList<TextLineChunk> chunks, Graphics graphics, TextDisplayPalette palette, float top, float lineHeight)
        {
            // Ranges are consecutive slices of the joined text, so region i belongs to chunk i.
            var ranges = new List<CharacterRange>();
            var startChar = 0;

            var actualString = "";

            foreach (var chunk in chunks)
            {
                ranges.Add(new CharacterRange(startChar, chunk.ChunkText.Length));
                startChar += chunk.ChunkText.Length;
                actualString += chunk.ChunkText;
            }

            // Replaced on every call; DrawText uses whichever format was built last.
            _stringFormat = new StringFormat(StringFormatFlags.MeasureTrailingSpaces);

            var regions = new List<Region>();
            // GDI+ accepts at most 32 measurable ranges per format, so the ranges are measured in
            // batches of 32 against the same string and appended in order.
            for (int r = 0; r < ranges.Count; r += 32)
            {
                _stringFormat.SetMeasurableCharacterRanges(ranges.Skip(r).Take(32).ToArray());
                regions.AddRange(graphics.MeasureCharacterRanges(actualString, palette.PrimaryFont, new RectangleF(0, top, float.MaxValue, lineHeight), _stringFormat));
            }

            return regions.ToArray();
        }

        public void DrawSelection(Graphics graphics, TextDisplayPalette palette, float top, float lineHeight)
        {
            ensureChunkDimensionsAreComputed(graphics, palette, top, lineHeight);

            // Only indices that have both a chunk and a region are painted.
            var regions = Math.Min(_chunks.Count, _chunkRegions.Length);
            for (int i = 0; i < regions; i++)
            {
                if (_chunks[i].IsSelected)
                {
                    var bounds = _chunkRegions[i].GetBounds(graphics);
                    // The highlight is shifted 1 px right and widened by 2 px around the measured
                    // bounds.
                    graphics.FillRectangle(palette.SelectionBrush, bounds.Left + 1, top, bounds.Width + 2, lineHeight);
                }
            }
        }

        public void DrawText(Graphics graphics, TextDisplayPalette palette, float top, float lineHeight, bool isFaded)
        {
            ensureChunkDimensionsAreComputed(graphics, palette, top, lineHeight);

            for (int i = 0; i < Math.Min(_chunks.Count, _combinedChunkRegions.Length); i++)
            {
                var bounds = _combinedChunkRegions[i].GetBounds(graphics);
                // Adds 8 px at 96 DPI, 12 px at 144 DPI, so DrawString has room beyond the
                // measured width.
                bounds.Width += 8 * (graphics.DpiX / 96);

                // Plain runs use the faded or normal brush; link runs always use the hyperlink
                // font and brush, even when faded.
                if (_combinedChunks[i].Hyperlink == null)
                {
                    var brush = isFaded ? palette.FadedForegroundBrush : palette.ForegroundBrush;
                    graphics.DrawString(_combinedChunks[i].ChunkText, palette.PrimaryFont, brush, bounds, _stringFormat);
                }
                else
                {
                    graphics.DrawString(_combinedChunks[i].ChunkText, palette.HyperlinkFont, palette.HyperlinkBrush, bounds, _stringFormat);
                }
            }
        }
    }
}
