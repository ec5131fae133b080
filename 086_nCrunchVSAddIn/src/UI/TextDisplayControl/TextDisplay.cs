/*
 * A WinForms control that shows read-only text, wrapped to a width in characters derived from a
 * measured per-character width, with clickable hyperlinks, mouse and double-click selection,
 * clipboard copy and a vertical scrollbar. SetContent stores the text and links, and each resize,
 * font or content change rebuilds a SplitTextContent that owns the wrapped lines and draws them.
 * The scrollbar value is always the index of the top visible line, and screen positions are mapped
 * to content indices through it and LineHeight. Selection is two nullable content indices set on
 * mouse down and updated on move, and Scroll() extends it while the cursor is outside the control.
 * Beside the scrollbar a cached bitmap marks which vertical positions hold hyperlinks;
 * TextDisplayLine, TextDisplayPalette and TextLineChunk supply per-line measuring and drawing, the
 * brushes and fonts, and the content slices.
 */
using nCrunch.Client.Settings;
using nCrunch.Client.Settings.ChangeHandlers;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.Core.Settings;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CursorInfo = System.Windows.Forms.Cursor;

namespace nCrunch.VSAddIn.UI.TextDisplayControl
{
	public partial class TextDisplay : Control, IScrollableControl
	{
		#region Variables
		/// <summary>
		/// Full text shown by the control; wrapped lines are rebuilt from it by HandleResize.
		/// </summary>
		public string _content = string.Empty;

		/// <summary>
		/// Created lazily from the window handle and kept for the life of the control, for
		/// measuring outside paint.
		/// </summary>
		private Graphics _graphics;
		private readonly VScrollBar _scrollBar;
		/// <summary>
		/// Null until the first resize with a nonzero width, and every method that reads it returns
		/// early or yields nothing while it is null.
		/// </summary>
		private SplitTextContent _currentSplitContent;
		private List<Hyperlink> _hyperlinks = new List<Hyperlink>();
		/// <summary>
		/// Pixels per character; 0 means not yet measured, and it is reset to 0 on a font change.
		/// </summary>
		private float _contentIndexToPixelAlignmentMonoFactor = 0f;
		/// <summary>
		/// Selection anchor and moving end as content indices; either may be the smaller one, and
		/// null means no selection.
		/// </summary>
		private int? _toolTipIndexStart = null;
		private int? _toolTipIndexEnd = null;
		private bool _isDragging = false;
		private ScrollTimer _scrollTimer;
		private TextDisplayPalette _palette;
		private Point _mouseDoubleClickLocation;
		/// <summary>
		/// Cached pixel height of one line; 0 means it must be measured again.
		/// </summary>
		private int _lineHeight;
		private bool _isFaded;
		private readonly int _hyperlinkMapWidth;
		private readonly int _hyperlinkBarHeight;
		private readonly int _selectionBarIndent;
		private Bitmap _hyperLinkIndexMapImage;
		/// <summary>
		/// One flag per pixel row of the hyperlink map; it stays null until the map is first drawn,
		/// and until then map clicks are not recognised.
		/// </summary>
		private bool[] _hyperlinkIndex;
		#endregion

		#region Constructor
		//==========================================================

		public TextDisplay()
		{
			var clientSettings = ServiceLocator.Get<ClientSettings>();
			// Starts black on white; SetColors replaces the palette while keeping the font.
			_palette = new TextDisplayPalette(LightweightColor.Colors.Black, LightweightColor.Colors.White, clientSettings.TextOutputFont.Get().GetFont());
			_scrollTimer = new ScrollTimer(this);

			DoubleBuffered = true;

			_scrollBar = new VScrollBar();
			_scrollBar.ValueChanged += (d, e) => HandleScrollBarUpdatedValue();
			_scrollBar.Visible = false;
			Controls.Add(_scrollBar);

			// Scaled sizes are truncated, so with a scaling factor of 1.5 the map is 15 px wide,
			// bars 3 px high and the indent 4 px.
			_hyperlinkMapWidth = (int)(ServiceLocator.Get<IUIScaling>().GetScalingFactor(this) * 10);
			_hyperlinkBarHeight = (int)(ServiceLocator.Get<IUIScaling>().GetScalingFactor(this) * 2);
			_selectionBarIndent = (int)(ServiceLocator.Get<IUIScaling>().GetScalingFactor(this) * 3);

			EventRouter.SubscribeTo<UIColorsChangedEvent>(HandleColorsChangedEvent);
			// No content has been split yet, so this hides the scrollbar and sizes it to the
			// control.
			UpdateScrollbarVisibleState();
			EventRouter.SubscribeTo<UIFontConfigurationChangedEvent>(HandleFontConfigurationChangedEvent, EventSubscriptionThread.UIThread);
		}

		//==========================================================
		#endregion

		#region Message processing
		protected override void WndProc(ref Message m)
		{
			// Fix for not having updates when scroll window swaps between being visible and invisible.
			if (m.Msg != 32)
				base.WndProc(ref m);
		}
		#endregion

		#region Internal properties
		//==========================================================

		public int LineHeight
		{
			get
			{
				// Height of "abc" in the primary font plus 30% spacing, truncated: a measured
				// height of 15 gives 19.
				if (_lineHeight == 0)
				{
					using (var graphics = CreateGraphics())
					{
						SizeF size = graphics.MeasureString("abc", _palette.PrimaryFont);
						Size lineSize = size.ToSize();
						_lineHeight = (int)(lineSize.Height * 1.3);
					}
				}
				return _lineHeight;
			}
		}

		public bool IsFaded
		{
			get
			{
				return _isFaded;
			}
			set
			{
				if (_isFaded != value)
				{
					_isFaded = value;
					Invalidate();
				}
			}
		}

		public Graphics Graphics
		{
			get
			{
				if (_graphics == null)
				{
					_graphics = Graphics.FromHwnd(Handle);
				}
				return _graphics;
			}
		}

		/// <summary>
		/// Re-wraps the content to the columns that fit between the left edge and the hyperlink
		/// map, and drops the map image because line positions change.
		/// </summary>
		private void HandleResize()
		{
			// A zero width would give zero columns; the existing split is kept until a real width
			// arrives.
			if (Width == 0)
				return;

			_hyperLinkIndexMapImage = null;

			// With Width 600, a 17 px scrollbar, a 10 px map and 7.0 px characters, 573 / 7 =
			// 81.86, so lines wrap at 81 characters.
			_currentSplitContent = new SplitTextContent(_content, (int)((Width - _scrollBar.Width - _hyperlinkMapWidth) / GetCharacterWidth()), _hyperlinks);
			UpdateScrollbarVisibleState();
		}

		private void UpdateScrollbarVisibleState()
		{
			// The bar shows only when more lines exist than fit: 100 lines with 20 visible gives
			// Maximum 99 and LargeChange 20, so the highest reachable top line is 80.
			var visibleLines = Height / LineHeight;
			if (_currentSplitContent != null && visibleLines < _currentSplitContent.Count && visibleLines > 0)
			{
				_scrollBar.Visible = true;
				_scrollBar.Maximum = _currentSplitContent.Count - 1;
				_scrollBar.SmallChange = 1;
				_scrollBar.LargeChange = visibleLines;
			}
			else
			{
				_scrollBar.Visible = false;
				_scrollBar.Value = 0;
			}

			_scrollBar.Left = Width - _scrollBar.Width;
			_scrollBar.Height = Height;
		}
		#endregion

		#region Event handlers
		protected override void OnMouseWheel(MouseEventArgs e)
		{
			base.OnMouseWheel(e);
			// Only the sign of the wheel delta is used, so each wheel event moves the top line by
			// exactly one.
			ErrorHandler.DoWithErrorHandling(() => Scroll(-Math.Sign(e.Delta)));
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			ErrorHandler.DoWithErrorHandling(UpdateScrollState);
		}

		/// <summary>
		/// This method converts screen position into content string index. It is mono spaced by this class.
		/// </summary>
		private int GetContentIndexForScreenPosition(int x, int y)
		{
			if (_currentSplitContent == null)
				return 0;

			// The clicked line is the top line plus the row under y.
			int lineIndex = _scrollBar.Value;
			int currentLine = y / LineHeight;
			lineIndex += currentLine;
			// Only a y far enough above the control gives a negative line; it then maps to the
			// start of the first line.
			if (lineIndex < 0)
			{
				// above
				x = 0;
				lineIndex = 0;
			}
			else if (lineIndex >= _currentSplitContent.Count)
			{
				// below
				return _currentSplitContent.GetEndContentIndexOfLine(_currentSplitContent.Count - 1);
			}

			string line = _currentSplitContent.GetLines(lineIndex, lineIndex + 1)[0];

			float offset;
			if (x < 0)
				offset = 0; // left of text
			else
				offset = x / GetCharacterWidth();

			if (offset > line.Length)
				offset = line.Length; // right of text

			if (lineIndex >= _currentSplitContent.Count)
				return _currentSplitContent.ContentLength;

			return (int)(_currentSplitContent.GetStartContentIndexOfLine(lineIndex) + offset);
		}

		private Hyperlink GetHyperlinkForScreenPosition(int x, int y)
		{
			if (_currentSplitContent == null)
				return null;

			var index = GetContentIndexForScreenPosition(x, y);
			return _currentSplitContent.GetHyperlinkContainingContentIndex(index);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			ErrorHandler.DoWithErrorHandling(() =>
			{
				var x = e.Location.X;
				var y = e.Location.Y;
				if (_isDragging)
				{
					_toolTipIndexEnd = GetContentIndexForScreenPosition(x, y);
					Invalidate();
				}
				else
				{
					// The hand cursor is set only over a hyperlink in the map strip, not over
					// links in the text.
					if (IsInHyperlinkMapArea(x))
					{
						var hyperlink = GetHyperlinkForScreenPosition(x, y);
						if (hyperlink != null)
						{
							Cursor = System.Windows.Forms.Cursors.Hand;
						}
					}
				}
			});
		}

		private bool IsInHyperlinkMapArea(int x)
		{
			// The strip spans the map width plus the selection indent left of the scrollbar, and
			// counts only once the map has been drawn and the scrollbar is shown.
			return _hyperlinkIndex != null && _scrollBar.Visible && x > Width - _scrollBar.Width - _hyperlinkMapWidth - _selectionBarIndent && x < Width - _scrollBar.Width;
		}

		private int GetScrollDemandFromMousePosition(int y)
		{
			// Proportional position scaled to the scrollbar range: y 100 of Height 400 with
			// Maximum 99 gives 24.75, truncated to 24.
			return (int)((decimal)y / (decimal)Height * _scrollBar.Maximum);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			ErrorHandler.DoWithErrorHandling(() =>
			{
				if (e.Button == MouseButtons.Left)
				{
					// The double-click event carries no position, so the press position is kept
					// for it.
					_mouseDoubleClickLocation = e.Location;

					if (_isDragging)
						return; // weird

					if (IsInHyperlinkMapArea(e.Location.X))
					{
						var scrollDemand = GetScrollDemandFromMousePosition(e.Location.Y);
						// Clamped so the last page still fills the view: with Maximum 99 and 20
						// visible lines the top line cannot exceed 80.
						_scrollBar.Value = Math.Max(Math.Min(scrollDemand, (_scrollBar.Maximum + 1) - (Height / LineHeight)), 0);
						Invalidate();
					}
					else
					{
						// Any other left press starts a drag selection at the pressed index and
						// clears the old end.
						_isDragging = true;
						_toolTipIndexStart = GetContentIndexForScreenPosition(e.Location.X, e.Location.Y);
						_toolTipIndexEnd = null;
					}
				}
			});
		}

		protected override void OnDoubleClick(EventArgs e)
		{
			base.OnDoubleClick(e);
			ErrorHandler.DoWithErrorHandling(HandleToolTipRequest);
		}

		private void HandleIndexSelection(int index)
		{
			// Expands the index to the run of letters and digits around it, for example index 5 in
			// "foo bar baz" selects 4 to 7, "bar".
			if (index >= _content.Length)
				// invalid index
				return;

			// find first non-alnum
			int start = index;
			// Stops on the first non-alphanumeric character before the index, or at -1, so the
			// selection starts one after it.
			for (; start >= 0; start--)
			{
				if (!Char.IsLetterOrDigit(_content[start]))
					break;
			}

			// find last non-alnum
			int end = index;
			// Stops on the first non-alphanumeric character after the index, which becomes the
			// exclusive end.
			for (; end < _content.Length - 1; end++)
			{
				if (!Char.IsLetterOrDigit(_content[end]))
					break;
			}

			_toolTipIndexStart = start + 1;
			_toolTipIndexEnd = end;
			Invalidate();
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			ErrorHandler.DoWithErrorHandling(() =>
			{
				// Any button release ends dragging and stops the scroll timer, even if the press
				// began elsewhere.
				_isDragging = false;
				_scrollTimer.Stop();
				if (e.Button == MouseButtons.Left)
				{
					if (IsInHyperlinkMapArea(e.Location.X))
					{
						// nothing - done on mouse down
					}
					else
					{
						// A left release over a link runs it, including the release that ends a
						// drag selection.
						var index = GetContentIndexForScreenPosition(e.Location.X, e.Location.Y);
						var link = _currentSplitContent.GetHyperlinkContainingContentIndex(index);
						if (link != null)
						{
							link.Execute();
						}
					}
				}
			});
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			ErrorHandler.DoWithErrorHandling(() =>
			{
				if (IsCopyKey(e))
				{
					if (_content != string.Empty)
					{
						var clipboardContent = _content;
						// With a selection, copies the text between the two indices whichever
						// order they are in.
						if (_toolTipIndexStart != null && _toolTipIndexEnd != null)
						{
							// Copy from index one to two.
							var startIndex = Math.Min(_toolTipIndexStart ?? 0, _toolTipIndexEnd ?? 0);
							var endIndex = Math.Max(_toolTipIndexStart ?? 0, _toolTipIndexEnd ?? 0);
							clipboardContent = clipboardContent.Substring(startIndex, endIndex - startIndex);
						}
						else
						{
							// Copy from first to last key.
							var trimmed = clipboardContent.TrimStart();
							// Without a selection the whole text is copied minus leading
							// whitespace, unless it is whitespace only.
							if (!string.IsNullOrEmpty(trimmed))
								clipboardContent = trimmed;
						}
						Clipboard.SetText(clipboardContent);
					}
				}
				else if (e.KeyCode == Keys.PageDown)
					Scroll(+1);
				else if (e.KeyCode == Keys.PageUp)
					Scroll(-1);
			});
		}

		protected override bool IsInputKey(Keys keyData)
		{
			// Marks the arrow keys as input so they reach this control's key handling instead of
			// moving focus.
			if (keyData == Keys.Up || keyData == Keys.Down)
				return true;
			return base.IsInputKey(keyData);
		}

		private void Scroll(int dir)
		{
			if (!_scrollBar.Visible)
				return;
			var max = MaximumScrollIndex();
			// Moves the top line by dir, clamped to 0 and MaximumScrollIndex.
			_scrollBar.Value = Math.Max(Math.Min(max, _scrollBar.Value + dir), 0);
		}

		private static bool IsCopyKey(KeyEventArgs e)
		{
			return e.Control && (e.KeyCode == Keys.C ||
				e.KeyCode == Keys.X || // Cut same as copy
				e.KeyCode == Keys.Insert) ||
				(e.Shift && e.KeyCode == Keys.Delete);
		}

		private int MaximumScrollIndex()
		{
			// Highest top line that still fills the view: Maximum 99 with 20 visible lines gives
			// 80.
			return ((_scrollBar.Maximum) - Height / LineHeight) + 1;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			DoPaint(e.Graphics);
		}

		public void Scroll()
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				// Drag scrolling: when the cursor is above or below the control, scrolls by a
				// distance based on how far away it is and moves the selection end to the new
				// visible edge.
				var topPoint = PointToScreen(new Point(0, 0));
				var bottomPoint = PointToScreen(new Point(Width, Height));
				int scrollDemand;
				var cursorPosition = CursorInfo.Position;
				if (cursorPosition.Y < topPoint.Y)
				{
					// above
					cursorPosition = CursorInfo.Position;
					// Whole lines above the control, negative and truncated toward zero, so less
					// than one line above gives 0 and no movement.
					scrollDemand = (cursorPosition.Y - topPoint.Y) / LineHeight;
				}
				else
				{
					cursorPosition = CursorInfo.Position;
					if (cursorPosition.Y > bottomPoint.Y)
					{
						// below
						cursorPosition = CursorInfo.Position;
						scrollDemand = (cursorPosition.Y - bottomPoint.Y) / LineHeight;
					}
					else
					{
						// within
						return;
					}
				}

				// have accelerating scroll
				scrollDemand = scrollDemand * scrollDemand * scrollDemand;

				// The demand is cubed, keeping its sign, so 1 line away moves 1 line and 3 lines
				// away moves 27.
				var index = _scrollBar.Value + scrollDemand;
				var max = MaximumScrollIndex();
				if (index < 0)
					index = 0;
				else if (index > max)
					index = max;

				cursorPosition = CursorInfo.Position;
				if (cursorPosition.Y < topPoint.Y)
				{
					// Above the control the selection end moves to the start of the new top line.
					_toolTipIndexEnd = _currentSplitContent.GetStartContentIndexOfLine(index);
				}
				else
				{
					cursorPosition = CursorInfo.Position;
					if (cursorPosition.Y > bottomPoint.Y)
					{
						// Below, it moves to the end of the last visible line, capped at the final
						// line.
						_toolTipIndexEnd =
							_currentSplitContent.GetEndContentIndexOfLine(Math.Min(Height / LineHeight + index, _currentSplitContent.Count - 1));
					}
				}

				_scrollBar.Value = index;
				Invalidate();
			});
		}

		private void HandleColorsChangedEvent(UIColorsChangedEvent _)
		{
			// The map image is rebuilt with the current palette on the next paint.
			_hyperLinkIndexMapImage = null;
		}

		private void HandleScrollBarUpdatedValue()
		{
			// Value changes while the bar is hidden, such as the reset to 0, do not repaint.
			if (!_scrollBar.Visible)
				return;

			Invalidate();
		}

		#region Private methods

		private void UpdateScrollState()
		{
			if (_currentSplitContent == null)
				return;

			// Content index at the top of the view, kept so that re-wrapping does not move the
			// visible text.
			var topLineIndex = _currentSplitContent.GetStartContentIndexOfLine(_scrollBar.Value);

			UpdateScrollbarVisibleState();
			HandleResize();

			if (_scrollBar.Visible)
			{
				// After re-wrapping, the top line becomes whichever new line holds the old top
				// index.
				_scrollBar.Value = _currentSplitContent.GetLineIndexContainingContentIndex(topLineIndex);
			}
			Invalidate();
		}

		private void HandleToolTipRequest()
		{
			// Uses the position kept by the last left press, since the double-click event has
			// none.
			var index = GetContentIndexForScreenPosition(_mouseDoubleClickLocation.X, _mouseDoubleClickLocation.Y);
			HandleIndexSelection(index);
		}

		#endregion

		public void DoPaint(Graphics graphics)
		{
			ErrorHandler.DoWithErrorHandling(() => DrawText(graphics));
		}

		private void DrawText(Graphics graphics)
		{
			if (_currentSplitContent == null)
				return;

			// Draw content.
			_currentSplitContent.DrawText(graphics, _palette, Width - 5 - _hyperlinkMapWidth - _scrollBar.Width, _scrollBar.Value, LineHeight, _isFaded);
			// Text is drawn in a width 5 px narrower than the area left of the map, starting from
			// the scrollbar's top line.
			_currentSplitContent.DrawSelectionRanges(graphics, _palette, LineHeight, _scrollBar.Value);

			// Draw hyperlink map.
			if (_scrollBar.Visible)
				DrawHyperlinkMap(graphics);
		}

		private void DrawHyperlinkMap(Graphics graphics)
		{
			var left = Width - _hyperlinkMapWidth - _scrollBar.Width;
			var mapHeight = _scrollBar.Height - 3;
			// Rebuilt only when cleared by a resize, colour change or font change, or when its
			// height no longer matches the scrollbar.
			if (_hyperLinkIndexMapImage == null || _hyperLinkIndexMapImage.Height != mapHeight)
			{
				int width = _hyperlinkMapWidth - 1;
				_hyperLinkIndexMapImage = new Bitmap(width, mapHeight);

				var selectionGraphics = Graphics.FromImage(_hyperLinkIndexMapImage);
				selectionGraphics.FillRectangle(_palette.HyperlinkMapBoundingBrush, 0, 0, width, mapHeight - 1);

				// One flag per pixel row; each true row draws a bar of the scaled bar height, so
				// nearby bars can overlap.
				_hyperlinkIndex = _currentSplitContent.GetHyperlinkMap(mapHeight);
				for (int y = 0; y < mapHeight; y++)
				{
					if (_hyperlinkIndex[y])
						selectionGraphics.FillRectangle(_palette.HyperlinkBrush, 0, y, width, _hyperlinkBarHeight);
				}
			}

			graphics.DrawImage(_hyperLinkIndexMapImage, new Point(left, 0));
		}

		private float GetCharacterWidth()
		{
			// The measured width of PANGRAM, with trailing spaces counted, is divided by a fixed
			// count and cached as the width of one character.
			if (_contentIndexToPixelAlignmentMonoFactor == 0)
			{
				var format = new StringFormat(StringFormatFlags.MeasureTrailingSpaces);
				var size = Graphics.MeasureString(PANGRAM, _palette.PrimaryFont, Int32.MaxValue, format).ToSize();
				_contentIndexToPixelAlignmentMonoFactor = (float)size.Width / (float)446;
			}
			return _contentIndexToPixelAlignmentMonoFactor;
		}
		#endregion

		#region Private class methods
		private void HandleFontConfigurationChangedEvent(UIFontConfigurationChangedEvent e)
		{
			var clientSettings = ServiceLocator.Get<ClientSettings>();
			_palette = new TextDisplayPalette(_palette.ForegroundColor, _palette.BackgroundColor, clientSettings.TextOutputFont.Get().GetFont());
			// Both caches are cleared before HandleResize so the re-wrap measures with the new
			// font.
			_lineHeight = 0;
			_contentIndexToPixelAlignmentMonoFactor = 0;
			HandleResize();
			Invalidate();
		}

		public string Content
		{
			get
			{
				return _content;
			}
		}

		public void SetColors(LightweightColor foregroundColor, LightweightColor backgroundColor)
		{
			// Keeps the current font and rebuilds all brushes from the new colours.
			_palette = new TextDisplayPalette(foregroundColor, backgroundColor, _palette.PrimaryFont);
			BackColor = _palette.BackColor;
			Invalidate();
		}

		public void SetContent(string content, List<Hyperlink> hyperlinks)
		{
			// The old selection is dropped and the view returns to the top, since indices from the
			// old text no longer apply.
			_content = content;
			_hyperlinks = hyperlinks;
			_toolTipIndexStart = null;
			_toolTipIndexEnd = null;
			_scrollBar.Value = 0;
			// If the width is still 0, the text is not split until the first real resize.
			HandleResize();
			Invalidate();
		}

		#endregion
	}

	/// <summary>
	/// One wrapped line made of chunks; it measures where each chunk sits once, then draws
	/// selection fills and text from those measurements.
	/// </summary>
	public class TextDisplayLine
	{
		private readonly IList<TextLineChunk> _chunks;
		private IList<TextLineChunk> _mergedChunks;
		private StringFormat _stringFormat;
		private bool _rangesCalculated = false;
		private Region[] _originalRegions;
		/// <summary>
		/// Regions for the chunks after neighbours with the same hyperlink are merged; text is
		/// drawn from these.
		/// </summary>
		private Region[] _mergedRegions;
		/// <summary>
		/// Shared by all lines and fetched from the service locator on first use.
		/// </summary>
		private static IUIScaling _uiScaling;

		public TextDisplayLine(IList<TextLineChunk> chunks)
		{
			_chunks = chunks;
		}

		public IList<TextLineChunk> Chunks
		{
			get
			{
				return _chunks;
			}
		}

		public IUIScaling UiScaling
		{
			get
			{
				if (_uiScaling == null)
					_uiScaling = ServiceLocator.Get<IUIScaling>();
				return _uiScaling;
			}
		}

		private void CalculateRanges(Graphics graphics, TextDisplayPalette palette, float top, float lineHeight)
		{
			// Regions are measured only once, with the top and line height of the first call;
			// later calls reuse them.
			if (_rangesCalculated)
				return;

			_originalRegions = CalculateRanges(_chunks, graphics, palette, top, lineHeight);

			// Clones are merged so the original chunks keep their own selection flags for
			// DrawSelection.
			_mergedChunks = _chunks.Select(c => c.Clone()).ToList();
			for (int i = 1; i < _mergedChunks.Count;)
			{
				var current = _mergedChunks[i];
				// Neighbours with the same hyperlink reference, including both null, combine:
				// plain "a", plain "b", link L "c", link L "d" become "ab" and "cd".
				if (current.Hyperlink == _mergedChunks[i - 1].Hyperlink)
				{
					_mergedChunks[i - 1].CombineWith(current);
					_mergedChunks.RemoveAt(i);
				}
				else
					i++;
			}
			_mergedRegions = CalculateRanges(_mergedChunks, graphics, palette, top, lineHeight);

			_rangesCalculated = true;
		}

		private Region[] CalculateRanges(IList<TextLineChunk> chunks, Graphics graphics, TextDisplayPalette palette, float top, float lineHeight)
		{
			// One character range per chunk over the concatenated text: "ab" and "cde" give ranges
			// (0,2) and (2,3) on "abcde".
			var characterRanges = new List<CharacterRange>();
			var contentIndexStart = 0;
			var contentIndexEnd = string.Empty;
			foreach (var chunk in chunks)
			{
				characterRanges.Add(new CharacterRange(contentIndexStart, chunk.ChunkText.Length));
				contentIndexStart += chunk.ChunkText.Length;
				contentIndexEnd += chunk.ChunkText;
			}

			// The format is stored because DrawText draws with it; it must match the one used for
			// measuring.
			_stringFormat = new StringFormat(StringFormatFlags.MeasureTrailingSpaces);
			_stringFormat.SetMeasurableCharacterRanges(characterRanges.ToArray());
			// The layout box is unbounded in width so the line is measured on one row without
			// wrapping.
			return graphics.MeasureCharacterRanges(contentIndexEnd, palette.PrimaryFont, new RectangleF(0, top, float.MaxValue, lineHeight), _stringFormat);
		}

		public void DrawSelection(Graphics graphics, TextDisplayPalette palette, float top, float lineHeight)
		{
			CalculateRanges(graphics, palette, top, lineHeight);

			for (int i = 0; i < Math.Min(_chunks.Count, _originalRegions.Length); i++)
			{
				if (!_chunks[i].IsSelected)
					continue;

				var region = _originalRegions[i];
				var bounds = region.GetBounds(graphics);
				// Each selected chunk is filled across the full line height, one pixel right of
				// its measured left and two pixels wider.
				graphics.FillRectangle(palette.SelectionBrush, bounds.Left + 1, top, bounds.Width + 2, lineHeight);
			}
		}

		public void DrawText(Graphics graphics, TextDisplayPalette palette, float top, float lineHeight, bool isFaded)
		{
			CalculateRanges(graphics, palette, top, lineHeight);

			for (int i = 0; i < Math.Min(_chunks.Count, _mergedRegions.Length); i++)
			{
				var region = _mergedRegions[i];
				var bounds = region.GetBounds(graphics);
				// Adds 5 px at 96 DPI, scaled with the DPI (7.5 px at 144), so each string has
				// room beyond its measured width.
				bounds.Width += 5 * (graphics.DpiX / 96);
				if (_mergedChunks[i].Hyperlink == null)
				{
					var brush = isFaded ? palette.FadedForegroundBrush : palette.ForegroundBrush;
					graphics.DrawString(_mergedChunks[i].ChunkText, palette.PrimaryFont, brush, bounds, _stringFormat);
				}
				else
					graphics.DrawString(_mergedChunks[i].ChunkText, palette.HyperlinkFont, palette.HyperlinkBrush, bounds, _stringFormat);
			}
		}
	}

	/// <summary>
	/// Colours, brushes and fonts derived from one foreground, one background and one font; faded,
	/// selection and map-background colours tint the foreground toward the background, and the link
	/// colour tints it toward blue.
	/// </summary>
	public class TextDisplayPalette
	{
		public LightweightColor ForegroundColor;
		public LightweightColor FadedForegroundColor;
		public LightweightColor BackgroundColor;
		public Font HyperlinkFont;
		public Font PrimaryFont;
		public Color ForeColor;
		public Color FadedForeColor;
		public Color BackColor;
		public Color HyperlinkColor;
		public Color SelectionColor;
		public Brush HyperlinkBrush;
		public Brush ForegroundBrush;
		public Brush FadedForegroundBrush;
		public Brush SelectionBrush;
		public Brush HyperlinkMapBoundingBrush;

		public TextDisplayPalette(LightweightColor foregroundColor, LightweightColor backgroundColor, Font font)
		{
			PrimaryFont = font;
			// The link font is the primary font's face and size with underline.
			HyperlinkFont = new Font(font.Name, font.Size, FontStyle.Underline);
			ForegroundColor = foregroundColor;
			BackgroundColor = backgroundColor;
			ForeColor = Color.FromArgb(foregroundColor.ToArgb());
			FadedForeColor = Color.FromArgb(foregroundColor.Tint(backgroundColor, 31).ToArgb());
			BackColor = Color.FromArgb(backgroundColor.ToArgb());
			HyperlinkColor = Color.FromArgb(foregroundColor.Tint(LightweightColor.Colors.Blue, 25).ToArgb());
			SelectionColor = Color.FromArgb(foregroundColor.Tint(backgroundColor, 50).ToArgb());
			SelectionBrush = new SolidBrush(SelectionColor);
			HyperlinkBrush = new SolidBrush(HyperlinkColor);
			ForegroundBrush = new SolidBrush(ForeColor);
			FadedForegroundBrush = new SolidBrush(FadedForeColor);
			HyperlinkMapBoundingBrush = new SolidBrush(Color.FromArgb(foregroundColor.Tint(backgroundColor, 80).ToArgb()));
		}
	}

	/// <summary>
	/// A slice of the content covering indices from ContentIndexStart up to, but not including,
	/// ContentIndexEnd, with its own selection flag and optional hyperlink.
	/// </summary>
	public class TextLineChunk
	{
		private string _chunkText;
		private int _contentIndexStart;
		private int _contentIndexEnd;
		private bool _isSelected;
		private Hyperlink _hyperlink;

		public TextLineChunk(string chunkText, int contentIndexStart, int contentIndexEnd)
		{
			ChunkText = chunkText;
			ContentIndexStart = contentIndexStart;
			ContentIndexEnd = contentIndexEnd;
		}

		//==========================================================
		public string ChunkText
		{
			get
			{
				return _chunkText;
			}
			private set
			{
				_chunkText = value;
			}
		}

		public int ContentIndexStart
		{
			get
			{
				return _contentIndexStart;
			}
			private set
			{
				_contentIndexStart = value;
			}
		}

		public int ContentIndexEnd
		{
			get
			{
				return _contentIndexEnd;
			}
			private set
			{
				_contentIndexEnd = value;
			}
		}

		public bool IsSelected
		{
			get
			{
				return _isSelected;
			}
			set
			{
				_isSelected = value;
			}
		}

		public Hyperlink Hyperlink
		{
			get
			{
				return _hyperlink;
			}
			set
			{
				_hyperlink = value;
			}
		}

		/// <summary>
		/// Cuts this chunk at a content index and returns the rest: "hello" at 10 to 15 split at 12
		/// keeps "he" at 10 to 12 and returns "llo" at 12 to 15.
		/// </summary>
		public TextLineChunk SplitReturningSecond(int contentSplitIndex)
		{
			var oldText = ChunkText;
			var oldContentIndexEnd = ContentIndexEnd;
			var offsetSplitIndex = contentSplitIndex - ContentIndexStart;
			ChunkText = ChunkText.Substring(0, offsetSplitIndex);
			ContentIndexEnd = ContentIndexStart + offsetSplitIndex;
			var newChunk = new TextLineChunk(oldText.Substring(offsetSplitIndex), ContentIndexStart + offsetSplitIndex, oldContentIndexEnd);
			// The second part keeps the hyperlink but starts unselected.
			newChunk.Hyperlink = Hyperlink;
			return newChunk;
		}

		public void CombineWith(TextLineChunk other)
		{
			// Appends the other chunk's text and takes its end index, keeping this chunk's start,
			// hyperlink and selection.
			ChunkText = ChunkText + other.ChunkText;
			ContentIndexEnd = other.ContentIndexEnd;
		}

		public TextLineChunk Clone()
		{
			var chunk = new TextLineChunk(ChunkText, ContentIndexStart, ContentIndexEnd);
			chunk.Hyperlink = Hyperlink;
			chunk.IsSelected = IsSelected;
			return chunk;
		}

		public bool Contains(int contentIndex)
		{
			// Both bounds are exclusive: for 10 to 15 only indices 11 to 14 match.
			return contentIndex > ContentIndexStart && contentIndex < ContentIndexEnd;
		}
	}
}
