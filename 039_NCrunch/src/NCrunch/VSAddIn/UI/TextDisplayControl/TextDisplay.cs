/*
 * Renders plain text with clickable hyperlinks as a custom WinForms control. It has its own
 * vertical scroll bar, mouse and keyboard selection, clipboard copy, and a thin strip beside the
 * scroll bar that marks where links fall. SetContent stores the raw text and links, and
 * constructContent wraps them through SplitTextContent into lines as wide as the usable client
 * width divided by the measured average character width. Painting asks that object for each
 * visible line and lets TextDisplayLine draw the selection and the text with the current
 * TextDisplayPalette. The selection is held as two indexes into the unwrapped text, so it survives
 * rewrapping; it is put into min/max order only when drawn or copied. Font and scaling changes
 * reset the cached line height and character width and rebuild the lines, and resizes are
 * scheduled through a 200 ms timer and queued to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Client.Settings.ChangeHandlers;
using nCrunch.Client.UI;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.Client.Model.DelayedBuild;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core.Threading;

namespace nCrunch.VSAddIn.UI.TextDisplayControl
{
	public class TextDisplay : Control, IScrollableControl
	{
		/// <summary>
		/// Used only by TextCharWidth: its measured width divided by its character count gives the
		/// average character width that wrapping and hit testing depend on.
		/// </summary>
		private const string HEIGHT_TEST_STRING = "This is a string to calculate the length of an average character using the currently selected font.  It's a bit of a hack, but seems to be the most reliable way to measure how many words can normally be fit within a space.  This is a string to calculate the length of an average character using the currently selected font.  It's a bit of a hack, but seems to be the most reliable way to measure how many words can normally be fit within a space.";

		/// <summary>
		/// Created lazily from the window handle by the Graphics property and kept, so text can be
		/// measured outside of a paint call.
		/// </summary>
		private Graphics _graphics;
		private readonly VScrollBar _scrollBar;
		    public string _content = string.Empty;
		/// <summary>
		/// Wrapped lines built from _content. It stays null until the control has a non-zero width,
		/// and paint, hit testing and resize handling return early or default while it is null.
		/// </summary>
		private SplitTextContent _contentLines;
		/// <summary>
		/// Average character width in pixels; zero means not yet measured, and font or scaling
		/// changes set it back to zero so TextCharWidth measures again.
		/// </summary>
		private float _textCharWidth;
        /// <summary>
        /// Indexes into the unwrapped content. Start is the anchor and end follows the mouse, so
        /// end can be less than start; every place that sets start also sets end.
        /// </summary>
        private int? _selectionStart;
        private int? _selectionEnd;
		private bool _selectionInProgress;
		private ScrollTimer _scrollTimer;
		private TextDisplayPalette _palette;
		/// <summary>
		/// Recorded on mouse up so a later double click can find the word under that point.
		/// </summary>
		private Point _lastClickPosition;
		/// <summary>
		/// Zero means not yet measured; font and scaling changes reset it.
		/// </summary>
		private int _lineHeight;
		private bool _isFaded;

		private readonly int _linkBoxWidth;
		private readonly int _linkBoxMinimalLineWidth;
		private readonly int _linkBoxMouseOffset;

		/// <summary>
		/// Cached image of the hyperlink strip. It is nulled when content is rebuilt or UI colours
		/// change, so the next paint redraws it.
		/// </summary>
		private Bitmap _linkBoxBitmap;

		private List<Hyperlink> _hyperlinks = new List<Hyperlink>();
		/// <summary>
		/// One flag per pixel row of the strip. Being non-null also tells cursorIsOverHyperlinkMap
		/// that a strip has been rendered.
		/// </summary>
		private bool[] _hyperlinkMap;
		private readonly TimeDelayedSlidingAction<int> _resizeTimer;
		/// <summary>
		/// Width in characters from the last resize that rewrapped, so performResize can skip
		/// rebuilding when a resize leaves it unchanged.
		/// </summary>
		private int _lastMaxLineLength;

		public TextDisplay()
		{
			_palette = new TextDisplayPalette(
				LightweightColor.Colors.Black, LightweightColor.Colors.White, ServiceLocator.Get<ClientSettings>().TextOutputFont.Get().GetFont());
			_scrollTimer = new ScrollTimer(this);
			DoubleBuffered = true;

			_scrollBar = new VScrollBar();
			_scrollBar.ValueChanged += OnScroll;
			_scrollBar.Visible = false;
			Controls.Add(_scrollBar);

			// Base sizes of 10, 2 and 3 pixels are multiplied by the scaling factor once, at
			// construction; at factor 1.5 the strip is 15 pixels wide.
			_linkBoxWidth = (int)(getScalingFactor() * 10);
			_linkBoxMinimalLineWidth = (int)(getScalingFactor() * 2);
			_linkBoxMouseOffset = (int) (getScalingFactor() * 3);

			// A colour change only drops the cached strip bitmap; it is rebuilt with the current
			// palette on the next paint.
			EventRouter.SubscribeTo<UIColorsChangedEvent>(e => _linkBoxBitmap = null);
			AlignScrollbar();

			EventRouter.SubscribeTo<UIFontConfigurationChangedEvent>(fontChanged, EventSubscriptionThread.QueuedUIThread);
			EventRouter.SubscribeTo<UiScalingChangedEvent>(scalingChanged, EventSubscriptionThread.QueuedUIThread);
			_resizeTimer = new TimeDelayedSlidingAction<int>(false);
		}

		private double getScalingFactor()
		{
			// Falls back to 1 when no IUIScaling service is registered.
			return ServiceLocator.TryGet<IUIScaling>()?.GetScalingFactor(Handle) ?? 1;
		}

		protected override void WndProc(ref Message m)
		{
			if (m.Msg == 32)
				return;
			base.WndProc(ref m);
		}

		public int LineHeight
		{
			// Measured once from a short sample and padded by 30%: a 14-pixel cell gives
			// (int)(14*1.3) = 18. Row positions, visible-line counts and paging all divide or
			// multiply by this value.
			get
			{
				if (_lineHeight == 0)
					using (var graphics = CreateGraphics())
					{
						var cellSize = graphics.MeasureString("X_|", _palette.PrimaryFont).ToSize();
						_lineHeight = (int) (cellSize.Height*1.3);
					}
				return _lineHeight;
			}
		}

		public bool IsFaded
		{
			get { return _isFaded; }
			set
			{
				if (_isFaded == value) return;
				_isFaded = value;
				Invalidate();
			}
		}

		public Graphics Graphics
		{
			get
			{
				if (_graphics == null)
					_graphics = Graphics.FromHwnd(Handle);
				return _graphics;
			}
		}

		private void OnScroll(object sender, EventArgs e)
		{
			// While the bar is hidden, value changes (such as the reset to 0 in AlignScrollbar)
			// cause no repaint here.
			if (!_scrollBar.Visible)
				return;
			Invalidate();
		}

		public void SetColors(LightweightColor foregroundColor, LightweightColor backgroundColor)
		{
			_palette = new TextDisplayPalette(foregroundColor, backgroundColor, _palette.PrimaryFont);
			BackColor = _palette.BackColor;
			Invalidate();
		}

		private void fontChanged(UIFontConfigurationChangedEvent e)
		{
			_palette = new TextDisplayPalette(_palette.ForegroundColor, _palette.BackgroundColor, ServiceLocator.Get<ClientSettings>().TextOutputFont.Get().GetFont());
			// Both cached measurements must be cleared before constructContent, because the wrap
			// width is derived from TextCharWidth.
			_lineHeight = 0;
			_textCharWidth = 0;
			constructContent();
			Invalidate();
		}

		private void scalingChanged(UiScalingChangedEvent e)
		{
			if (e.IsScalingUnchanged()) return;

			// Scales the current font size by the event's factor instead of reloading settings: a
			// 9 pt font at factor 1.25 becomes 11.25 pt.
			_palette = new TextDisplayPalette(_palette.ForegroundColor, _palette.BackgroundColor, new Font(_palette.PrimaryFont.FontFamily, (float)(_palette.PrimaryFont.Size * e.GetScalingFactor()), _palette.PrimaryFont.Style));
			_lineHeight = 0;
			_textCharWidth = 0;
			constructContent();
			Invalidate();
		}

		public void DoPaint(Graphics graphics)
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				if (_contentLines == null)
					return;

				using (new PerformanceCriticalSection("TextDisplay.OnPaint", 100))
				{
					int numVisibleLines = Height/LineHeight;
					int linesToDraw = Math.Min(_contentLines.Count, _scrollBar.Value + numVisibleLines);

					int drawingRow = 0;

					int? selectionStart = null;
					int? selectionEnd = null;

					// Puts the selection into order so a line can mark its selected chunks
					// whichever way the drag went.
					if (_selectionStart.HasValue)
					{
						selectionStart = Math.Min(_selectionStart.Value, _selectionEnd.Value);
						selectionEnd = Math.Max(_selectionStart.Value, _selectionEnd.Value);
					}

					for (int line = _scrollBar.Value; line < linesToDraw; line++)
					{
						TextDisplayLine textLine = _contentLines.GetTextLineToDraw(line, selectionStart, selectionEnd);
						int lineYPosition = drawingRow*LineHeight;

						if (_selectionStart.HasValue)
							textLine.DrawSelection(graphics, _palette, lineYPosition, LineHeight);

						textLine.DrawText(graphics, _palette, lineYPosition, LineHeight, IsFaded);
						drawingRow++;
					}

					// The link strip is drawn only next to a visible scroll bar, because its rows
					// map onto the scroll range.
					if (_scrollBar.Visible && _contentLines.HasHyperlinks)
						renderHyperLinkMap(graphics);
				}
			});
		}

		private void renderHyperLinkMap(Graphics graphics)
		{
			// The strip sits just left of the scroll bar. Its bitmap is one pixel narrower than
			// _linkBoxWidth and three pixels shorter than the bar.
			var linkBoxXPosition = Width - _linkBoxWidth - _scrollBar.Width;
			var linkBoxHeight = _scrollBar.Height - 3;

			// Rebuilt only after being dropped or when the bar height changes; otherwise the
			// cached image is drawn as is.
			if (_linkBoxBitmap == null || _linkBoxBitmap.Height != linkBoxHeight)
			{
				var linkBoxContentsWidth = _linkBoxWidth - 1;
				_linkBoxBitmap = new Bitmap(linkBoxContentsWidth, linkBoxHeight);

				var linkBoxGraphics = Graphics.FromImage(_linkBoxBitmap);
				linkBoxGraphics.FillRectangle(_palette.HyperlinkMapBoundingBrush, 0, 0, linkBoxContentsWidth, linkBoxHeight - 1);

				_hyperlinkMap = _contentLines.GetHyperlinkMap(linkBoxHeight);
				
				// Each flagged pixel row is painted _linkBoxMinimalLineWidth tall so that a single
				// link stays visible.
				for (int i = 0; i < linkBoxHeight; i++)
					if (_hyperlinkMap[i])
						linkBoxGraphics.FillRectangle(_palette.HyperlinkBrush, 0, i, linkBoxContentsWidth, _linkBoxMinimalLineWidth);
			}

			graphics.DrawImage(_linkBoxBitmap, new Point(linkBoxXPosition, 0));
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			DoPaint(e.Graphics);
		}

		public string Content { get { return _content; } }

		/// <summary>
		/// Replacing the content clears the selection and scrolls to the top before rewrapping,
		/// because the old indexes and line positions no longer apply.
		/// </summary>
		public void SetContent(string content, List<Hyperlink> hyperlinks)
		{
			_content = content;
			_hyperlinks = hyperlinks;
			_selectionStart = null;
            _selectionEnd = null;
			_scrollBar.Value = 0;
			constructContent();
			Invalidate();
		}

		private float TextCharWidth
		{
			get
			{
				// Total width of the sample with trailing spaces counted, divided by its length; a
				// total of 2400 pixels over 400 characters would give 6.0. Wrapping and click
				// mapping treat every character as this wide.
				if (_textCharWidth == 0)
				{
					StringFormat format = new StringFormat(StringFormatFlags.MeasureTrailingSpaces);

					var heightTestStringTotalWidth = Graphics.MeasureString(HEIGHT_TEST_STRING, _palette.PrimaryFont, int.MaxValue, format).ToSize().Width;

					Logger.LogLine(LogVerbosity.Debug, string.Format("TextCharWidth TotalWidth:{0}", heightTestStringTotalWidth));

					_textCharWidth = (float)heightTestStringTotalWidth / HEIGHT_TEST_STRING.Length;
					Logger.LogLine(LogVerbosity.Debug, string.Format("TextCharWidth calculated as:{0}", _textCharWidth));
				}
				return _textCharWidth;
			}
		}

		private int getMaxLineLength()
		{
			Logger.LogLine(string.Format("TextDisplay: Width={0} ScrollBarWidth={1} LinkBoxWidth={2} TextCharWidth={3}", Width, _scrollBar.Width, _linkBoxWidth, TextCharWidth));
			// Reserves the scroll bar and strip widths even while they are hidden. For example,
			// width 800, bar 17, strip 10 and character width 7 give (int)(773/7) = 110
			// characters.
			return (int)((Width - _scrollBar.Width - _linkBoxWidth)/TextCharWidth);
		}

		private void constructContent()
		{
            // Skips building while the control has no width, so _contentLines stays null until the
            // first real layout.
            if (Width == 0)
                return;

			// Link positions change with wrapping, so the strip bitmap is dropped.
			_linkBoxBitmap = null;
			_contentLines = new SplitTextContent(_content, getMaxLineLength(), _hyperlinks);
			AlignScrollbar();
		}

		public void AlignScrollbar()
		{
			int lineCount = Height/LineHeight;

			// Shows the bar only when more lines exist than fit and at least one row fits. Maximum
			// is the last line index and LargeChange is one page, so the highest value a user can
			// reach is Count minus a page.
			if (_contentLines != null && lineCount < _contentLines.Count && lineCount > 0)
			{
				_scrollBar.Visible = true;
				_scrollBar.Maximum = _contentLines.Count - 1;
				_scrollBar.SmallChange = 1;
				_scrollBar.LargeChange = lineCount;
			}
			else
			{
				_scrollBar.Visible = false;
				_scrollBar.Value = 0;
			}

			var scaleFactor = getScalingFactor();
			// The height and left edge follow the client size; only the bar width is scaled.
			_scrollBar.Height = Height;

			var verticalScrollBarWidth = SystemInformation.VerticalScrollBarWidth;
			_scrollBar.Width = (int)(verticalScrollBarWidth * scaleFactor);
			_scrollBar.Left = Width - _scrollBar.Width;
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			base.OnMouseWheel(e);
			ErrorHandler.DoWithErrorHandling(() =>
			{
				if (!_scrollBar.Visible)
					return;

				var handledMouseEventArgs = e as HandledMouseEventArgs;
				if (handledMouseEventArgs != null)
					handledMouseEventArgs.Handled = true;

				// Highest top line that still fills the view, the same value getMaxScrollValue
				// computes.
				int maxValue = _scrollBar.Maximum - Height/LineHeight + 1;
				// Each 40 units of wheel delta is one line, so a standard 120 notch moves three
				// lines; a negative delta (wheel down) increases the value.
				int newValue = _scrollBar.Value - e.Delta/40;

				if (newValue < 0)
					newValue = 0;
				else if (newValue > maxValue)
					newValue = maxValue;

				_scrollBar.Value = newValue;
			});
		}

		/// <summary>
		/// Runs after the resize delay and does its work on the UI thread. It keeps the same text
		/// at the top: the content index of the first visible line is saved before rewrapping and
		/// mapped back to its new line afterwards.
		/// </summary>
		private void performResize(int unused)
		{
            QueuedActionHandler.QueueUIAction(() =>
            {
				if (_contentLines == null)
					return;

                //Get the max size after the resize - It may not have actually changed
                int newMaxLineLength = getMaxLineLength();
                
                if (newMaxLineLength == _lastMaxLineLength)
                    return; //Content line will not be changed

				_lastMaxLineLength = newMaxLineLength;

                int contentIndex = _contentLines.GetStartContentIndexOfLine(_scrollBar.Value);
                
                AlignScrollbar();
                constructContent();

                if (_scrollBar.Visible)
                {
                    int newLineIndex = _contentLines.GetLineIndexContainingContentIndex(contentIndex);
                    if (newLineIndex >= 0)
                        _scrollBar.Value = newLineIndex;
                }

                Invalidate();
            }, false);
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);

			ErrorHandler.DoWithErrorHandling(() =>
			{
				// Routes every resize through the timer with a 200 ms delay instead of rewrapping
				// on each resize event.
				_resizeTimer.ScheduleAction(performResize, 0, TimeSpan.FromMilliseconds(200));
			});
		}

		private int getContentIndexUnderXYPosition(int x, int y)
		{
			if (_contentLines == null)
				return 0;

			int linePosition = _scrollBar.Value + (y/LineHeight);
				 
			if (linePosition < 0)
			{
				x = 0;
				linePosition = 0;
			}
			else if (linePosition >= _contentLines.Count)
				return _contentLines.GetEndContentIndexOfLine(_contentLines.Count - 1);
			
			string lineText = _contentLines.GetLines(linePosition, linePosition + 1)[0];

			float charOffset;

			if (x < 0)
				charOffset = 0;
			else
				charOffset = x/TextCharWidth;

			if (charOffset > lineText.Length)
			    charOffset = lineText.Length;

			if (linePosition >= _contentLines.Count)
				return _contentLines.ContentLength;

			return (int) (_contentLines.GetStartContentIndexOfLine(linePosition) + charOffset);
		}

		private Hyperlink getHyperlinkUnderXYPosition(int x, int y)
		{
			if (_contentLines == null)
				return null;

			var index = getContentIndexUnderXYPosition(x, y);
			return _contentLines.GetHyperlinkContainingContentIndex(index);
		}

        protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);

            ErrorHandler.DoWithErrorHandling(() =>
            {
				// Checked in priority order: scroll bar, link strip, an active drag, a hyperlink,
				// and otherwise text.
				if (_scrollBar.Visible && e.X > Width - _scrollBar.Width)
				{
					if (Cursor.Current != Cursors.Default)
						Cursor.Current = Cursors.Default;

					return;
				}

				if (cursorIsOverHyperlinkMap(e.X))
				{
					int lineRepresentedByGraphClick = getLineIndexByHyperlinkMapYPosition(e.Y);
					int nearestHyperlinkLineIndex = _contentLines.GetNearestHyperlinkLineIndex(lineRepresentedByGraphClick);

					// Tolerance in lines grows with the number of lines per strip pixel: Maximum
					// 1000 and a 250-pixel bar give ceiling(4)*4 = 16.
					int mouseOverTolerance = (int)Math.Ceiling((decimal)_scrollBar.Maximum / (decimal)_scrollBar.Height)*4;

					if (Math.Abs(lineRepresentedByGraphClick + mouseOverTolerance/2 - nearestHyperlinkLineIndex) < mouseOverTolerance)
					{
						if (Cursor.Current != Cursors.Hand)
							Cursor.Current = Cursors.Hand;
					}
					else if (Cursor.Current != Cursors.Default)
					    Cursor.Current = Cursors.Default;

					return;
				}

				if (_selectionInProgress)
				{
				    _selectionEnd = getContentIndexUnderXYPosition(e.X, e.Y);
				    Invalidate();
				}
				else
					if (getHyperlinkUnderXYPosition(e.X, e.Y) != null)
					{
						if (Cursor.Current != Cursors.Hand)
							Cursor.Current = Cursors.Hand;
						return;
					}
                
				if (Cursor.Current != Cursors.IBeam)
					Cursor.Current = Cursors.IBeam;
			});
		}

		private bool cursorIsOverHyperlinkMap(int cursorX)
		{
			// True between the strip's left edge, less a small mouse slack, and the scroll bar,
			// but only after a strip has been rendered and while the bar is visible.
			return _hyperlinkMap != null && _scrollBar.Visible &&
			       cursorX > Width - _scrollBar.Width - _linkBoxWidth - _linkBoxMouseOffset && cursorX < Width - _scrollBar.Width;
		}

		private int getLineIndexByHyperlinkMapYPosition(int yPosition)
		{
			// Scales y linearly onto line indexes: y 50 of height 200 with Maximum 399 gives
			// (int)99.75 = 99.
			return (int)((decimal)yPosition / (decimal)Height * (decimal)_scrollBar.Maximum);
		}

        protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);

            ErrorHandler.DoWithErrorHandling(() =>
            {
                // A left click first follows a hyperlink, then jumps through the link strip, and
                // otherwise anchors a new selection and starts the scroll timer.
                if (e.Button == MouseButtons.Left)
                {
					var hyperlink = getHyperlinkUnderXYPosition(e.X, e.Y);
					if (hyperlink != null)
					{
						hyperlink.LinkData.SelectLink();
						return;
					}

					if (cursorIsOverHyperlinkMap(e.X))
					{
						var nearestHyperlinkLineIndex = _contentLines.GetNearestHyperlinkLineIndex(getLineIndexByHyperlinkMapYPosition(e.Y));
						if (nearestHyperlinkLineIndex >= 0)
						{
							// Places the target link about a third of a page below the top: 30
							// visible rows put it 10 lines down.
							var linesPerScreen = (Height / LineHeight) / 3;
							_scrollBar.Value = Math.Max(nearestHyperlinkLineIndex - linesPerScreen, 0);
						}
						return;
					}

                    _selectionStart = _selectionEnd = getContentIndexUnderXYPosition(e.X, e.Y);
                    _selectionInProgress = true;
                    _scrollTimer.StartScrolling();
                }

                Focus();
            });
		}

		protected override void OnDoubleClick(EventArgs e)
		{
			base.OnDoubleClick(e);

            ErrorHandler.DoWithErrorHandling(() =>
            {
                int contentIndex = getContentIndexUnderXYPosition(_lastClickPosition.X, _lastClickPosition.Y);
                selectWordAtContentIndex(contentIndex);
            });
		}

		private void selectWordAtContentIndex(int contentIndex)
		{
			if (contentIndex >= _content.Length)
				return;

			int wordStart = contentIndex;

			// Walks left across letters and digits until it reaches the character before the word
			// or -1, hence the +1 below. In "ab cd" at index 1, wordStart stops at -1, so the
			// selection starts at 0.
			for (; wordStart >= 0; wordStart--)
				if (!char.IsLetterOrDigit(_content[wordStart]))
                    break;

			int wordEnd = contentIndex;

			// Stops on the first non-letter after the word; in the same example it stops at 2,
			// selecting 0..2.
			for (; wordEnd < _content.Length - 1; wordEnd++)
                if (!char.IsLetterOrDigit(_content[wordEnd]))
                    break;

			_selectionStart = wordStart + 1;
			_selectionEnd = wordEnd;

			Invalidate();
		}

        protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);

            ErrorHandler.DoWithErrorHandling(() =>
            {
                if (e.Button == MouseButtons.Left && _selectionStart.HasValue)
                {
				    _selectionInProgress = false;
				    _scrollTimer.StopScrolling();

				    // A click that never moved the selection, or a release back on the anchor
				    // index, clears the selection.
				    if ((_selectionStart == _selectionEnd) || (getContentIndexUnderXYPosition(e.X, e.Y) == _selectionStart.Value))
				    {
					    _selectionStart = null;
					    _selectionEnd = null;
					    Invalidate();
				    }
                }

                // Kept for a following double click.
                _lastClickPosition = new Point(e.X, e.Y);
            });
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);

			ErrorHandler.DoWithErrorHandling(() =>
			{
				if (isCopyOrCutShortcutKey(e) && _selectionStart != null)
				{
					e.Handled = true;

					// The order is normalised here as in DoPaint, since a drag can end before it
					// started.
					var selectionStart = Math.Min(_selectionStart.GetValueOrDefault(), _selectionEnd.GetValueOrDefault());
					var selectionEnd = Math.Max(_selectionStart.GetValueOrDefault(), _selectionEnd.GetValueOrDefault());
					var selectedText = _contentLines.GetText(selectionStart, selectionEnd);

					ClipboardHelper.SetClipboardText(selectedText);
				}
				else if (e.Control && e.KeyCode == Keys.A)
				{
					_selectionStart = 0;
			        _selectionEnd = _contentLines.ContentLength;
			        Invalidate();
				}
			    else if (e.KeyCode == Keys.Down)
					scrollByOffset(1);
				else if (e.KeyCode == Keys.Up)
					scrollByOffset(-1);
				else if (e.KeyCode == Keys.PageDown)
					scrollByOffset(Height / LineHeight);
				else if (e.KeyCode == Keys.PageUp)
					scrollByOffset(-Height / LineHeight);
				else if (e.KeyCode == Keys.End)
					scrollByOffset(_scrollBar.Maximum);
				else if (e.KeyCode == Keys.Home)
					scrollByOffset(-_scrollBar.Maximum);
			});
		}

		protected override bool IsInputKey(Keys keyData)
		{
			// Marks Up and Down as input keys so they reach OnKeyDown instead of moving focus.
			return (keyData == Keys.Up || keyData == Keys.Down || base.IsInputKey(keyData));
		}

		private void scrollByOffset(int offset)
		{
			if (!_scrollBar.Visible)
				return;

			int maxValue = getMaxScrollValue();
		    // Clamped to 0..getMaxScrollValue; ignored while the bar is hidden.
		    _scrollBar.Value = Math.Max(Math.Min(maxValue, _scrollBar.Value + offset), 0);
		}

		private static bool isCopyOrCutShortcutKey(KeyEventArgs e)
		{
			return (e.Control && (e.KeyCode == Keys.C || e.KeyCode == Keys.X || e.KeyCode == Keys.Insert))
				|| (e.Shift && e.KeyCode == Keys.Delete);
		}

		private int getMaxScrollValue()
		{
			// Highest top line that still fills the view: Maximum 99 (100 lines) with 20 visible
			// rows gives 80.
			return _scrollBar.Maximum - Height/LineHeight + 1;
		}

		public void Scroll()
		{
            ErrorHandler.DoWithErrorHandling(() =>
            {
				Point topLeft = PointToScreen(new Point(0, 0));
                Point bottomRight = PointToScreen(new Point(Width, Height));

				int lineOffset;

                // Acts only when the screen cursor is above or below the control. The distance in
                // whole lines is cubed with its sign kept, so 2 lines out moves 8 lines, -3 moves
                // -27, and less than one line moves nothing.
                if (Cursor.Position.Y < topLeft.Y)
                    lineOffset = (Cursor.Position.Y - topLeft.Y)/LineHeight;
                else if (Cursor.Position.Y > bottomRight.Y)
                    lineOffset = (Cursor.Position.Y - bottomRight.Y)/LineHeight;
                else
                    return;

				lineOffset = lineOffset*lineOffset*lineOffset;

				int newVal = _scrollBar.Value + lineOffset;
				int maxValue = getMaxScrollValue();

				if (newVal < 0)
    			    newVal = 0;
				else if (newVal > maxValue)
					newVal = maxValue;

				// After scrolling, the selection end is pinned to the start of the new top line or
				// to the end of the new bottom visible line.
				if (Cursor.Position.Y < topLeft.Y)
					_selectionEnd = _contentLines.GetStartContentIndexOfLine(newVal);
				else if (Cursor.Position.Y > bottomRight.Y)
					_selectionEnd = _contentLines.GetEndContentIndexOfLine(Math.Min(Height/LineHeight + newVal, _contentLines.Count - 1));

                _scrollBar.Value = newVal;

                Invalidate();
            });
		}
	}
}
