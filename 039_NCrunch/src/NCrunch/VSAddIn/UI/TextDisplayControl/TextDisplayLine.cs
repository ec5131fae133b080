/*
 * Draws one wrapped line made of chunks, each a run of text with an optional hyperlink and a
 * selected flag. On the first draw call it measures each chunk's region with GDI+ character
 * ranges. It also merges neighbouring chunks that share a hyperlink into fewer runs and measures
 * those too, caching both sets. DrawSelection uses the per-chunk regions and DrawText the merged
 * ones.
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
		private IList<TextLineChunk> _combinedChunks;
		private StringFormat _stringFormat;
		private bool _chunkDimensionsComputed;
		private Region[] _chunkRegions;
		private Region[] _combinedChunkRegions;
        /// <summary>
        /// Static, so it is shared by all lines and resolved from the service locator on first
        /// access.
        /// </summary>
        private static IUIScaling _uiScaling;

        public TextDisplayLine(IList<TextLineChunk> chunks)
		{
			_chunks = chunks;
		}

		public IList<TextLineChunk> Chunks
		{
			get { return _chunks; }
		}

        public IUIScaling UiScaling
        {
            get { return _uiScaling ?? (_uiScaling = ServiceLocator.Get<IUIScaling>()); }
        }

	    private void ensureChunkDimensionsAreComputed(Graphics graphics, TextDisplayPalette palette, float top, float lineHeight)
		{
			// Measures once: the top passed on the first call is built into the cached regions.
			if (_chunkDimensionsComputed) return;
			_chunkRegions = getRegionsForChunks(_chunks, graphics, palette, top, lineHeight);

			_combinedChunks = _chunks.Select(c => c.Clone()).ToList();

			// Folds each chunk into its predecessor when their hyperlinks compare equal, including
			// both being null; [plain, plain, A, A, plain] becomes [plain, A, plain]. Working on
			// clones leaves _chunks intact for selection drawing.
			int current = 1;
			while (current < _combinedChunks.Count)
			{
				TextLineChunk currentChunk = _combinedChunks[current];

				if (currentChunk.Hyperlink == _combinedChunks[current - 1].Hyperlink)
				{
					_combinedChunks[current - 1].CombineWith(currentChunk);
					_combinedChunks.RemoveAt(current);
                }
                else
                    current++;
            }
        
			_combinedChunkRegions = getRegionsForChunks(_combinedChunks, graphics, palette, top, lineHeight);
			_chunkDimensionsComputed = true;
		}

		private Region[] getRegionsForChunks(IList<TextLineChunk> chunks, Graphics graphics, TextDisplayPalette palette, float top, float lineHeight)
		{
			List<CharacterRange> charRanges = new List<CharacterRange>();
			int index = 0;
			string text = "";
			foreach (TextLineChunk chunk in chunks)
			{
				charRanges.Add(new CharacterRange(index, chunk.ChunkText.Length));
				index += chunk.ChunkText.Length;
				text += chunk.ChunkText;
			}
			// The format from the latest measurement is kept for DrawText, so text is drawn with
			// the same trailing-space rule it was measured with.
			_stringFormat = new StringFormat(StringFormatFlags.MeasureTrailingSpaces);
			List<Region> regions = new List<Region>();
			// GDI+ accepts at most 32 measurable ranges per format, so ranges over the
			// concatenated text are measured in batches: 70 chunks take calls of 32, 32 and 6.
			for (int r = 0; r < charRanges.Count; r += 32)
			{
				_stringFormat.SetMeasurableCharacterRanges(charRanges.Skip(r).Take(32).ToArray());
				regions.AddRange(graphics.MeasureCharacterRanges(text, palette.PrimaryFont, new RectangleF(0, top, float.MaxValue, lineHeight), _stringFormat));
			}
			return regions.ToArray();
		}

		public void DrawSelection(Graphics graphics, TextDisplayPalette palette, float top, float lineHeight)
		{
			ensureChunkDimensionsAreComputed(graphics, palette, top, lineHeight);

			for (int i = 0; i < Math.Min(_chunks.Count, _chunkRegions.Length); i++)
			{
				if (!_chunks[i].IsSelected) continue;
				RectangleF bounds = _chunkRegions[i].GetBounds(graphics);
				// Fills the full line height, shifted one pixel right and two pixels wider than
				// the measured chunk.
				graphics.FillRectangle(palette.SelectionBrush, bounds.Left + 1.0f, top, bounds.Width + 2.0f, lineHeight);
			}
		}

		public void DrawText(Graphics graphics, TextDisplayPalette palette, float top, float lineHeight, bool isFaded)
		{
			ensureChunkDimensionsAreComputed(graphics, palette, top, lineHeight);

			for (int i = 0; i < Math.Min(_chunks.Count, _combinedChunkRegions.Length); i++)
			{
				var bounds = _combinedChunkRegions[i].GetBounds(graphics);
				// Widens each rectangle by 8 pixels at 96 DPI, scaled by horizontal DPI: 12 pixels
				// at 144 DPI.
				bounds.Width += 8f * (graphics.DpiX/96);

				if (_combinedChunks[i].Hyperlink == null)
				{
					Brush brush = isFaded ? palette.FadedForegroundBrush : palette.ForegroundBrush;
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
