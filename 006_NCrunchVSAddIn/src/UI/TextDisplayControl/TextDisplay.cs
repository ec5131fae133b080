/*
 * A WinForms control that shows read-only text wrapped to its width, with a vertical scrollbar,
 * mouse and keyboard selection, copying, clickable hyperlinks, and a strip beside the scrollbar
 * marking where links fall. SetContent stores the raw text and links, and constructContent splits
 * them into display lines through SplitTextContent, using a per-line character limit taken from
 * the usable width divided by an average character width. AlignScrollbar then sizes the scrollbar
 * to the line count. Painting draws only the lines from the scrollbar value down to what fits in
 * the height. Selection is kept as two indices into the raw text, derived from mouse positions,
 * and Scroll extends it while the cursor is dragged past the top or bottom edge. Font, scaling and
 * resize changes clear cached measurements and rebuild the lines; resizes go through a 200 ms
 * delayed action.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.Model.DelayedBuild;
using nCrunch.Client.Settings;
using nCrunch.Client.Settings.ChangeHandlers;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Common.Threading;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.Core.Threading;

namespace nCrunch.VSAddIn.UI.TextDisplayControl
{
    public class TextDisplay : Control, IScrollableControl
    {
        /// <summary>
        /// Raw, unwrapped text. Selection indices and word selection index into this string, and
        /// the wrapped lines are rebuilt from it by constructContent.
        /// </summary>
        public string _content = string.Empty;

        private Graphics _graphics;
        private readonly VScrollBar _scrollBar;
        /// <summary>
        /// Null until constructContent first runs with a nonzero width; most handlers return early
        /// or fall back to 0 while it is null.
        /// </summary>
        private SplitTextContent _contentLines;
        /// <summary>
        /// 0 means not yet measured; font and scaling changes reset it to 0 so TextCharWidth
        /// measures again.
        /// </summary>
        private float _textCharWidth;
        /// <summary>
        /// Content indices of the two selection ends, in either order, since dragging upward puts
        /// the end before the start; both are null when nothing is selected.
        /// </summary>
        private int? _selectionStart;
        private int? _selectionEnd;
        private bool _selectionInProgress;
        private ScrollTimer _scrollTimer;
        private TextDisplayPalette _palette;
        /// <summary>
        /// Saved on every mouse-up, because OnDoubleClick receives plain EventArgs with no
        /// position.
        /// </summary>
        private Point _lastClickPosition;
        private List<Hyperlink> _hyperlinks = new List<Hyperlink>();
        /// <summary>
        /// 0 means not yet measured; LineHeight fills it lazily.
        /// </summary>
        private int _lineHeight;
        private bool _isFaded;

        /// <summary>
        /// These three pixel sizes are fixed from the scaling factor at construction and are not
        /// updated by later scaling changes.
        /// </summary>
        private readonly int _linkBoxWidth;
        private readonly int _linkBoxMinimalLineWidth;
        private readonly int _linkBoxMouseOffset;
        /// <summary>
        /// Cached picture of the hyperlink strip; setting it to null forces renderHyperLinkMap to
        /// redraw it on the next paint.
        /// </summary>
        private Bitmap _linkBoxBitmap;
        /// <summary>
        /// One flag per pixel row of the strip. It stays null until the first strip render, and
        /// cursorIsOverHyperlinkMap treats null as not over the strip.
        /// </summary>
        private bool[] _hyperlinkMap;
        private TimeDelayedSlidingAction<int> _resizeTimer;
        /// <summary>
        /// Starts at 0, so the first performResize with a nonzero line length always rebuilds.
        /// </summary>
        private int _lastMaxLineLength;

        public TextDisplay()
        {
            // Starts black on white with the configured output font; SetColors replaces the
            // colours later.
            _palette = new TextDisplayPalette(LightweightColor.Colors.Black, LightweightColor.Colors.White, ServiceLocator.Get<ClientSettings>().TextOutputFont.Get().GetFont());

            _scrollTimer = new ScrollTimer(this);
            DoubleBuffered = true;

            _scrollBar = new VScrollBar();
            _scrollBar.ValueChanged += OnScroll;
            _scrollBar.Visible = false;
            Controls.Add(_scrollBar);

            // With a scaling factor of 1.5 these give 15, 3 and 4 pixels, the last truncated from
            // 4.5.
            _linkBoxWidth = (int) (getScalingFactor() * 10);
            _linkBoxMinimalLineWidth = (int) (getScalingFactor() * 2);
            _linkBoxMouseOffset = (int) (getScalingFactor() * 3);

            EventRouter.SubscribeTo<UIColorsChangedEvent>(e =>
            {
                // Dropping the bitmap makes the next paint redraw the strip with the palette's
                // current brushes.
                _linkBoxBitmap = null;
            });

            // No content exists yet, so this hides the scrollbar and only sets its size and
            // position.
            AlignScrollbar();

            EventRouter.SubscribeTo<UIFontConfigurationChangedEvent>(fontChanged, EventSubscriptionThread.UIThread);
            EventRouter.SubscribeTo<UiScalingChangedEvent>(scalingChanged, EventSubscriptionThread.UIThread);

            _resizeTimer = new TimeDelayedSlidingAction<int>(false);
        }

        private double getScalingFactor()
        {
            // Falls back to a factor of 1 when no IUIScaling service is registered or it yields
            // null.
            return ServiceLocator.TryGet<IUIScaling>()?.GetScalingFactor(Handle) ?? 1;
        }

        protected override void WndProc(ref Message m)
        {
            const int WM_SETCURSOR = 0x0020;

            // Not passing WM_SETCURSOR to the base handler keeps Windows from resetting the
            // cursor, so the cursor set in OnMouseMove stays.
            if (m.Msg != WM_SETCURSOR)
                base.WndProc(ref m);
        }

        public int LineHeight
        {
            get
            {
                // Measured once from the height of a sample string, plus 30% spacing; a 16 px
                // glyph height gives (int)20.8 = 20 px.
                if (_lineHeight == 0)
                {
                    using (var testGraphics = CreateGraphics())
                        _lineHeight = (int)(testGraphics.MeasureString(@"X_|", _palette.PrimaryFont).ToSize().Height * 1.3);
                }

                return _lineHeight;
            }
        }

        public bool IsFaded
        {
            get => _isFaded;
            set
            {
                if (_isFaded == value)
                    return;

                _isFaded = value;
                Invalidate();
            }
        }

        public Graphics Graphics
        {
            get
            {
                // Created once from the window handle and kept; TextCharWidth measures with it.
                if (_graphics == null)
                    _graphics = Graphics.FromHwnd(Handle);

                return _graphics;
            }
        }

        private void OnScroll(object sender, EventArgs e)
        {
            // Value changes while the bar is hidden, such as AlignScrollbar resetting it to 0,
            // cause no repaint.
            if (!_scrollBar.Visible) return;

            Invalidate();
        }

        public void SetColors(LightweightColor foregroundColor, LightweightColor backgroundColor)
        {
            // Only the colours change; the font and the wrapped lines stay as they are, so no
            // rebuild is needed.
            _palette = new TextDisplayPalette(foregroundColor, backgroundColor, _palette.PrimaryFont);
            BackColor = _palette.BackColor;

            Invalidate();
        }

        private void fontChanged(UIFontConfigurationChangedEvent e)
        {
            _palette = new TextDisplayPalette(_palette.ForegroundColor, _palette.BackgroundColor, ServiceLocator.Get<ClientSettings>().TextOutputFont.Get().GetFont());
            
            // Both cached metrics must be cleared before constructContent, or the lines would be
            // split using the old font's widths.
            _lineHeight = 0;
            _textCharWidth = 0;

            constructContent();

            Invalidate();
        }

        private void scalingChanged(UiScalingChangedEvent e)
        {
            // No-op when the factor did not change, so the font is not scaled twice.
            if (e.IsScalingUnchanged())
                return;

            // Scales the current font size by the factor: 10 pt at a factor of 1.25 becomes 12.5
            // pt.
            _palette = new TextDisplayPalette(
                _palette.ForegroundColor,
                _palette.BackgroundColor,
                new Font(
                    _palette.PrimaryFont.FontFamily,
                    (float) (_palette.PrimaryFont.Size * e.GetScalingFactor()),
                    _palette.PrimaryFont.Style));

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
                    var indexOfLineToEndOutputAt = Math.Min(_contentLines.Count, _scrollBar.Value + Height/LineHeight);

                    int numberOfOutputLines = 0;

                    int? comparisonStart = null;
                    int? comparisonEnd = null;

                    // Orders the two ends so each line can test its chunks against a range that
                    // runs forward.
                    if (_selectionStart != null)
                    {
                        comparisonStart = Math.Min(_selectionStart.Value, _selectionEnd.Value);
                        comparisonEnd = Math.Max(_selectionStart.Value, _selectionEnd.Value);
                    }

                    for (int i = _scrollBar.Value; i < indexOfLineToEndOutputAt; i++)
                    {
                        var line = _contentLines.GetTextLineToDraw(i, comparisonStart, comparisonEnd);

                        // y is relative to the control's top, so the first visible line is always
                        // drawn at 0.
                        float y = numberOfOutputLines*LineHeight;

                        if (_selectionStart != null)
                            line.DrawSelection(graphics, _palette, y, LineHeight);

                        line.DrawText(graphics, _palette, y, LineHeight, IsFaded);

                        numberOfOutputLines++;
                    }

                    // The strip is only drawn next to a visible scrollbar; otherwise every line is
                    // already on screen.
                    if (_scrollBar.Visible && _contentLines.HasHyperlinks)
                        renderHyperLinkMap(graphics);
                }
            });
        }

        private void renderHyperLinkMap(Graphics graphics)
        {
            // Places the strip immediately left of the scrollbar.
            var x = Width - _linkBoxWidth - _scrollBar.Width;
            var height = _scrollBar.Height - 3;
            // Rebuilt only when missing or when the height changed; other cases reuse the cached
            // bitmap.
            if (_linkBoxBitmap == null || _linkBoxBitmap.Height != height)
            {
                var width = _linkBoxWidth - 1;
                _linkBoxBitmap = new Bitmap(width, height);
                using (Graphics bitmapGraphics = Graphics.FromImage(_linkBoxBitmap))
                {
                    bitmapGraphics.FillRectangle(_palette.HyperlinkMapBoundingBrush, 0, 0, width, height - 1);

                    // This is the only place the map is refreshed, so hover and click hit-testing
                    // use the map of the last rebuild.
                    _hyperlinkMap = _contentLines.GetHyperlinkMap(height);

                    for (int i = 0; i < height; i++)
                    {
                        if (_hyperlinkMap[i])
                        {
                            // Each marked row gets a bar _linkBoxMinimalLineWidth pixels tall, so
                            // a single-row link stays visible.
                            bitmapGraphics.FillRectangle(_palette.HyperlinkBrush, 0, i, width, _linkBoxMinimalLineWidth);
                        }
                    }
                }
            }

            graphics.DrawImage(_linkBoxBitmap, new Point(x, 0));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            DoPaint(e.Graphics);
        }

        public string Content => _content;

        public void SetContent(string content, List<Hyperlink> hyperlinks)
        {
            _content = content;
            _hyperlinks = hyperlinks;
            
            // The old selection indices would not match the new text, so they are cleared.
            _selectionStart = null;
            _selectionEnd = null;

            // Each new content starts scrolled to the top.
            _scrollBar.Value = 0;

            constructContent();

            Invalidate();
        }

        private float TextCharWidth
        {
            get
            {
                // Average width is the measured pixel width of a long sample divided by its
                // length; a 900 px sample of 100 characters would give 9. MeasureTrailingSpaces
                // includes the spaces in the measured width.
                if (_textCharWidth == 0)
                {
                    var stringFormat = new StringFormat(StringFormatFlags.MeasureTrailingSpaces);
                    const string TestString = @"This is a string to calculate the length of an average character using the currently selected font.  It's a bit of a hack, but seems to be the most reliable way to measure how many words can normally be fit within a space.  This is a string to calculate the length of an average character using the currently selected font.  It's a bit of a hack, but seems to be the most reliable way to measure how many words can normally be fit within a space.";
                    var totalWidth = Graphics.MeasureString(TestString, _palette.PrimaryFont, int.MaxValue, stringFormat).ToSize().Width;
                    Logger.LogLine(LogVerbosity.Diagnostic, $"TextCharWidth TotalWidth:{totalWidth}");
                    _textCharWidth = (float) totalWidth/TestString.Length;
                    Logger.LogLine(LogVerbosity.Diagnostic, $"TextCharWidth calculated as:{_textCharWidth}");
                }

                return _textCharWidth;
            }
        }

        private int getMaxLineLength()
        {
            Logger.LogLine($"TextDisplay: Width={Width} ScrollBarWidth={_scrollBar.Width} LinkBoxWidth={_linkBoxWidth} TextCharWidth={TextCharWidth}");
            // Characters that fit beside the scrollbar and strip: width 500, scrollbar 17, strip
            // 10 and character width 8 give 473 / 8 = 59.
            return (int) ((Width - _scrollBar.Width - _linkBoxWidth)/TextCharWidth);
        }

        private void constructContent()
        {
            // With no width the line length would be 0 or negative, so the content stays unbuilt
            // until a later call.
            if (Width == 0)
                return;

            // Line numbers change with the rebuild, so the strip bitmap must be redrawn.
            _linkBoxBitmap = null;

            var maximumLineLength = getMaxLineLength();
            _contentLines = new SplitTextContent(_content, maximumLineLength, _hyperlinks);
            
            AlignScrollbar();
        }

        /// <summary>
        /// Shows the bar only when more lines exist than fit and at least one line fits. With 100
        /// lines and 20 on screen, Maximum 99 and LargeChange 20 let WinForms scroll the top line
        /// from 0 to 80, keeping the last page full.
        /// </summary>
        public void AlignScrollbar()
        {
            var linesOnScreen = Height/LineHeight;

            if (_contentLines != null && linesOnScreen < _contentLines.Count && linesOnScreen > 0)
            {
                _scrollBar.Visible = true;
                _scrollBar.Maximum = _contentLines.Count - 1;
                _scrollBar.SmallChange = 1;
                _scrollBar.LargeChange = linesOnScreen;
            }
            else
            {
                _scrollBar.Visible = false;
                // A hidden bar is reset to 0 so painting starts from the first line.
                _scrollBar.Value = 0;
            }

            var scalingFactor = getScalingFactor();

            // Height is already in device pixels, so it is used as it is.
            _scrollBar.Height = Height;

            var scrollBarDefaultWidth = SystemInformation.VerticalScrollBarWidth;
            // Width is the system scrollbar width scaled by the UI factor, and the bar is pinned
            // to the right edge.
            _scrollBar.Width = (int) (scrollBarDefaultWidth * scalingFactor);
            _scrollBar.Left = Width - _scrollBar.Width;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);

            ErrorHandler.DoWithErrorHandling(() =>
            {
                if (!_scrollBar.Visible) return;

                var handledArgs = e as HandledMouseEventArgs;
                // Marking the event handled keeps the wheel from also scrolling a parent control.
                if (handledArgs != null)
                    handledArgs.Handled = true;

                // Highest top line that still fills the view, matching getMaxScrollValue.
                var maximumValue = _scrollBar.Maximum - Height/LineHeight + 1;

                // A standard wheel notch of 120 moves 3 lines; a positive (upward) delta lowers
                // the value.
                var newScrollbarValue = _scrollBar.Value - e.Delta/40;
                if (newScrollbarValue < 0)
                    newScrollbarValue = 0;
                else if (newScrollbarValue > maximumValue)
                    newScrollbarValue = maximumValue;

                _scrollBar.Value = newScrollbarValue;
            });
        }

        /// <summary>
        /// Runs on the UI queue. It does nothing unless the character limit per line changed, and
        /// it keeps the same text at the top by finding the content index of the first visible line
        /// before the rebuild and scrolling to the line holding it afterwards.
        /// </summary>
        private void performResize(int unused)
        {
            QueuedActionHandler.QueueUIAction(() =>
            {
                if (_contentLines == null)
                    return;

                var maxLineLength = getMaxLineLength();

                if (maxLineLength == _lastMaxLineLength)
                    return;

                _lastMaxLineLength = maxLineLength;

                var firstVisibleCharIndex = _contentLines.GetStartContentIndexOfLine(_scrollBar.Value);
                AlignScrollbar();
                constructContent();

                if (_scrollBar.Visible)
                {
                    var lineVisibleAfterResize = _contentLines.GetLineIndexContainingContentIndex(firstVisibleCharIndex);
                    if (lineVisibleAfterResize >= 0)
                        _scrollBar.Value = lineVisibleAfterResize;
                }

                Invalidate();
            }, false);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            ErrorHandler.DoWithErrorHandling(() =>
            {
                // Schedules performResize 200 ms ahead through the delayed action; the 0 argument
                // is not used by performResize.
                _resizeTimer?.ScheduleAction(performResize, 0, TimeSpan.FromMilliseconds(200));
            });
        }

        private int getContentIndexUnderXYPosition(int x, int y)
        {
            if (_contentLines == null)
                return 0;

            var contentLineIndex = _scrollBar.Value + y/LineHeight;

            // Above the first line the position snaps to the very start of the content.
            if (contentLineIndex < 0)
            {
                x = 0;
                contentLineIndex = 0;
            }
            else if (contentLineIndex >= _contentLines.Count)
            {
                // Below the last line the position snaps to the end of the last line.
                return _contentLines.GetEndContentIndexOfLine(_contentLines.Count - 1);
            }

            string line = _contentLines.GetLines(contentLineIndex, contentLineIndex + 1)[0];

            float offsetIntoLine;

            if (x < 0)
                offsetIntoLine = 0;
            else
                offsetIntoLine = x/TextCharWidth;

            // Don't allow to select beyond the line
            if (offsetIntoLine > line.Length)
                offsetIntoLine = line.Length;

            if (contentLineIndex >= _contentLines.Count)
                return _contentLines.ContentLength;

            return (int) (_contentLines.GetStartContentIndexOfLine(contentLineIndex) + offsetIntoLine);
        }

        private Hyperlink getHyperlinkUnderXYPosition(int x, int y)
        {
            if (_contentLines == null)
                return null;

            var linkIndex = getContentIndexUnderXYPosition(x, y);

            return _contentLines.GetHyperlinkContainingContentIndex(linkIndex);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            ErrorHandler.DoWithErrorHandling(() =>
            {
                // Over the scrollbar only the default cursor applies; no selection or link
                // handling happens.
                if (_scrollBar.Visible && e.X > (Width - _scrollBar.Width))
                {
                    // Hover over the scrollbar itself
                    if (Cursor.Current != Cursors.Default)
                        Cursor.Current = Cursors.Default;
                    return;
                }

                if (cursorIsOverHyperlinkMap(e.X))
                {
                    var clickedLine = getLineIndexByHyperlinkMapYPosition(e.Y);
                    var linkLine = _contentLines.GetNearestHyperlinkLineIndex(clickedLine);

                    const int clickThreshold = 4;
                    var lineHeightInPixels = (int)(Math.Ceiling((decimal)_scrollBar.Maximum / _scrollBar.Height) * clickThreshold);

                    if (Math.Abs(clickedLine + (lineHeightInPixels / 2) - linkLine) < lineHeightInPixels)
                    {
                        if (Cursor.Current != Cursors.Hand)
                            Cursor.Current = Cursors.Hand;
                    }
                    else
                    {
                        if (Cursor.Current != Cursors.Default)
                            Cursor.Current = Cursors.Default;                        
                    }

                    return;
                }

                // During a drag only the selection end follows the mouse; the start stays where
                // the button went down.
                if (_selectionInProgress)
                {
                    _selectionEnd = getContentIndexUnderXYPosition(e.X, e.Y);
                    Invalidate();
                }
                else if (getHyperlinkUnderXYPosition(e.X, e.Y) != null)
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
            return _hyperlinkMap != null &&
                   _scrollBar.Visible &&
                   cursorX > Width - _scrollBar.Width - _linkBoxWidth - _linkBoxMouseOffset &&
                   cursorX < Width - _scrollBar.Width;
        }

        private int getLineIndexByHyperlinkMapYPosition(int yPosition)
        {
            return (int)((decimal)yPosition / Height * _scrollBar.Maximum);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            ErrorHandler.DoWithErrorHandling(() =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    // A link under the cursor takes precedence over the strip and over starting a
                    // selection.
                    var hyperlink = getHyperlinkUnderXYPosition(e.X, e.Y);

                    if (hyperlink != null)
                    {
                        hyperlink.LinkData.SelectLink();
                        return;
                    }
                    else if (cursorIsOverHyperlinkMap(e.X))
                    {
                        var linkLine = _contentLines.GetNearestHyperlinkLineIndex(getLineIndexByHyperlinkMapYPosition(e.Y));
                        // A negative result means no link line was found, so nothing scrolls.
                        if (linkLine >= 0)
                        {
                            var linesVisible = Height / LineHeight;

                            // Puts the link a third of the way down: with 30 visible lines and a
                            // link at 200, the top becomes 190.
                            var targetLine = linesVisible / 3;

                            _scrollBar.Value = Math.Max(linkLine - targetLine, 0);
                        }
                        return;
                    }
                    else
                    {
                        // A new selection starts empty at the click point, and the scroll timer
                        // starts so dragging past an edge keeps scrolling.
                        _selectionStart = _selectionEnd = getContentIndexUnderXYPosition(e.X, e.Y);
                        _selectionInProgress = true;
                        _scrollTimer.StartScrolling();
                    }
                }

                // Focus lets copy and scroll keys reach OnKeyDown; link and strip clicks return
                // before this and do not take focus.
                Focus();
            });
        }

        protected override void OnDoubleClick(EventArgs e)
        {
            base.OnDoubleClick(e);

            ErrorHandler.DoWithErrorHandling(() =>
            {
                // Uses the position saved by OnMouseUp, as double-click arguments have no
                // coordinates.
                int contentIndex = getContentIndexUnderXYPosition(_lastClickPosition.X, _lastClickPosition.Y);
                selectWordAtContentIndex(contentIndex);
            });
        }

        private void selectWordAtContentIndex(int contentIndex)
        {
            // Index at or past the end of the text selects nothing.
            if (contentIndex >= _content.Length)
                return;

            int start = contentIndex;
            // Walks left and right over letters and digits. In "foo bar" at index 1, start stops
            // at -1 and end at 3, the space, so the selection runs from 0 to 3.
            while (start >= 0)
            {
                if (!char.IsLetterOrDigit(_content[start]))
                    break;

                start--;
            }

            int end = contentIndex;
            while (end < (_content.Length - 1))
            {
                if (!char.IsLetterOrDigit(_content[end]))
                    break;

                end++;
            }

            _selectionStart = start + 1;
            _selectionEnd = end;

            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            ErrorHandler.DoWithErrorHandling(() =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    if (_selectionStart != null)
                    {
                        _selectionInProgress = false;
                        _scrollTimer.StopScrolling();

                        // A plain click, with no movement or with release at the start point,
                        // clears the selection instead of leaving an empty one.
                        if (_selectionStart == _selectionEnd || getContentIndexUnderXYPosition(e.X, e.Y) == _selectionStart)
                        {
                            _selectionStart = null;
                            _selectionEnd = null;
                            Invalidate();
                        }
                    }
                }

                // Recorded for every button, not just the left one.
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

                    // Ordered so a selection dragged upward copies the same text as one dragged
                    // downward.
                    var start = Math.Min(_selectionStart.Value, _selectionEnd.Value);
                    var end = Math.Max(_selectionStart.Value, _selectionEnd.Value);

                    ClipboardHelper.SetClipboardText(_contentLines.GetText(start, end));
                }
                else if (e.Control && e.KeyCode == Keys.A)
                {
                    _selectionStart = 0;
                    // Select-all spans the whole content length.
                    _selectionEnd = _contentLines.ContentLength;

                    Invalidate();
                }
                else if (e.KeyCode == Keys.Down)
                {
                    scrollByOffset(1);
                }
                else if (e.KeyCode == Keys.Up)
                {
                    scrollByOffset(-1);
                }
                else if (e.KeyCode == Keys.PageDown)
                {
                    scrollByOffset(Height/LineHeight);
                }
                else if (e.KeyCode == Keys.PageUp)
                {
                    scrollByOffset(-Height/LineHeight);                    
                }
                else if (e.KeyCode == Keys.End)
                {
                    // End and Home move by the full Maximum; scrollByOffset clamps the result to
                    // the last or first page.
                    scrollByOffset(_scrollBar.Maximum);
                }
                else if (e.KeyCode == Keys.Home)
                {
                    scrollByOffset(-_scrollBar.Maximum);
                }
            });
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Up and Down are otherwise taken as dialog navigation keys; returning true delivers
            // them to OnKeyDown.
            if (keyData == Keys.Down || keyData == Keys.Up)
                return true;

            return base.IsInputKey(keyData);
        }

        private void scrollByOffset(int offset)
        {
            if (!_scrollBar.Visible) return;

            int maxValue = getMaxScrollValue();

            // Clamped to the range 0 to getMaxScrollValue; with Maximum 99 and 20 lines on screen
            // that is 0 to 80.
            _scrollBar.Value = Math.Max(Math.Min(maxValue, _scrollBar.Value + offset), 0);
        }

        private static bool isCopyOrCutShortcutKey(KeyEventArgs e)
        {
            return e.Control && (e.KeyCode == Keys.C || e.KeyCode == Keys.X || e.KeyCode == Keys.Insert) ||
                   e.Shift && e.KeyCode == Keys.Delete;
        }

        private int getMaxScrollValue()
        {
            // With Maximum 99 and 20 visible lines this gives 80, the top line that shows the last
            // line at the bottom.
            return _scrollBar.Maximum - Height/LineHeight + 1;
        }

        /// <summary>
        /// Drag-scroll step, acting only when the cursor is above or below the control in screen
        /// coordinates. The distance in whole line heights is cubed, so 1, 2 and 3 lines away move
        /// 1, 8 and 27 lines, with the sign kept, and less than one line height away moves nothing.
        /// The selection end then jumps to the start of the new top line, or to the end of the new
        /// bottom line.
        /// </summary>
        public void Scroll()
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                var topLeft = PointToScreen(new Point(0, 0));
                var bottomRight = PointToScreen(new Point(Width, Height));

                int linesToScroll;

                if (Cursor.Position.Y < topLeft.Y)
                    linesToScroll = (Cursor.Position.Y - topLeft.Y)/LineHeight;
                else if (Cursor.Position.Y > bottomRight.Y)
                    linesToScroll = (Cursor.Position.Y - bottomRight.Y)/LineHeight;
                else
                    return;

                linesToScroll = linesToScroll*linesToScroll*linesToScroll;

                var newScrollValue = _scrollBar.Value + linesToScroll;

                var maximumValue = getMaxScrollValue();

                if (newScrollValue < 0)
                    newScrollValue = 0;
                else if (newScrollValue > maximumValue)
                    newScrollValue = maximumValue;

                if (Cursor.Position.Y < topLeft.Y)
                    _selectionEnd = _contentLines.GetStartContentIndexOfLine(newScrollValue);
                else if (Cursor.Position.Y > bottomRight.Y)
                    _selectionEnd = _contentLines.GetEndContentIndexOfLine(Math.Min(Height/LineHeight + newScrollValue, _contentLines.Count - 1));

                _scrollBar.Value = newScrollValue;

                Invalidate();
            });
        }
    }
}
