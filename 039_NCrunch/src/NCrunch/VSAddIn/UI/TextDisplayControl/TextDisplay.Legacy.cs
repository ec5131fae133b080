/*
 * A Windows Forms control that shows read-only text, wraps it to the control width through
 * SplitTextContent and paints one TextDisplayLine per visible line. Mouse handlers keep a
 * selection as two content offsets: a press sets the start, dragging moves the end and a
 * double-click selects a word. The copy keys put the selection, or all text, on the clipboard. The
 * vertical scroll bar's value is the index of the top display line, and wheel, page keys and
 * drag-scrolling all clamp it to maxScroll. New content, resizing and font changes rebuild the
 * wrapped lines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client;
using nCrunch.Core;
using nCrunch.Common;
using nCrunch.VSAddIn.UI;
using Control = System.Windows.Forms.Control;
using ScrollBar = System.Windows.Forms.ScrollBar;
using VScrollBar = System.Windows.Forms.VScrollBar;

namespace NCrunch.VSAddIn.UI.TextDisplayControl
{
    public class TextDisplay : Control, IScrollableControl
    {
        private Graphics graphics;
        private readonly VScrollBar scrollBar;
        /// <summary>
        /// Null until SetContent or a resize runs with a non-zero width; the methods that use it
        /// check for null first, apart from doScroll.
        /// </summary>
        private SplitTextContent textContentInformation;
        /// <summary>
        /// Cached average character width; 0 means not measured yet.
        /// </summary>
        private float charWidth;
        /// <summary>
        /// Selection offsets into the content. During a drag the start may lie after the end, and
        /// DoPaint swaps them. After a press the end stays null until the mouse moves.
        /// </summary>
        private int? selectionStartCharacterIndex;
        private int? selectionEndCharacterIndex;
        private bool isMouseDown;
        private ScrollTimer scrollTimer;
        private TextDisplayPalette palette;
        /// <summary>
        /// Last press or drag position, read by OnDoubleClick.
        /// </summary>
        private Point mouseLocation;
        /// <summary>
        /// Cached line height in pixels; 0 means it must be measured again.
        /// </summary>
        private int lineHeight;
        private double scalingFactor;
        public string _content = string.Empty;
        private IList<Hyperlink> hyperlinks = new Hyperlink[0];

        public TextDisplay()
        {
            calculateScalingFactor();

            palette = new TextDisplayPalette(LightweightColor.Colors.Black, LightweightColor.Colors.White, ServiceLocator.Get<IClientConfig>().TextOutputFont);
            scrollTimer = new ScrollTimer(this);

            DoubleBuffered = true;
            scrollBar = new VScrollBar();
            scrollBar.ValueChanged += ScrollBarValueChanged;
            scrollBar.Visible = false;
            Controls.Add(scrollBar);
            layoutScrollBar();

            EventRouter.SubscribeTo<UIFontConfigurationChangedEvent>(onTextDisplayConfigurationChanged);
        }

        public double ScalingFactor
        {
            get { return scalingFactor; }
        }

        private void setScalingFactor(double newScalingFactor)
        {
            scalingFactor = newScalingFactor;
        }

        /// <summary>
        /// Ratio of the screen DPI to 96, so 144 DPI gives 1.5.
        /// </summary>
        private void calculateScalingFactor()
        {
            using (var graphics = CreateGraphics())
            {
                setScalingFactor(graphics.DpiX / 96.0);
            }
        }

        /// <summary>
        /// Measured on first use from a sample string in the primary font, plus 30 percent spacing,
        /// then truncated. For example, a 16-pixel text height gives 20. The font change handler
        /// resets it to 0.
        /// </summary>
        public int LineHeight
        {
            get
            {
                if (lineHeight == 0)
                {
                    using (var graphics = CreateGraphics())
                    {
                        var sizeF = graphics.MeasureString("rGe|", palette.PrimaryFont);
                        var size = sizeF.ToSize();
                        lineHeight = (int) (size.Height*1.3);
                    }
                }
                return lineHeight;
            }
        }

        /// <summary>
        /// Created once from the window handle and reused for character width measurement.
        /// </summary>
        public Graphics Graphics
        {
            get
            {
                if (graphics == null)
                {
                    graphics = Graphics.FromHwnd(Handle);
                }

                return graphics;
            }
        }

        /// <summary>
        /// Only repaints while the bar is shown; a hidden bar has its value reset to 0 by
        /// layoutScrollBar.
        /// </summary>
        private void ScrollBarValueChanged(object sender, EventArgs e)
        {
            if (!scrollBar.Visible)
            {
                return;
            }
            Invalidate();
        }

        public void SetColors(LightweightColor foregroundColor, LightweightColor backgroundColor)
        {
            palette = new TextDisplayPalette(foregroundColor, backgroundColor, palette.PrimaryFont);
            BackColor = palette.BackColor;
            Invalidate();
        }

        /// <summary>
        /// Clears the cached metrics so LineHeight and getCharWidth remeasure with the new font
        /// before the text is rewrapped.
        /// </summary>
        private void onTextDisplayConfigurationChanged(UIFontConfigurationChangedEvent e)
        {
            palette = new TextDisplayPalette(palette.ForegroundColor, palette.BackgroundColor, ServiceLocator.Get<IClientConfig>().TextOutputFont);
            lineHeight = 0;
            charWidth = 0;
            recalculateSplitTextContent();
            Invalidate();
        }

        public void DoPaint(Graphics graphics)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // Puts the selection in order, so start is not after end for drawing and copying.
                // A null start is left as it is, because comparing with null gives false.
                if ((selectionEndCharacterIndex != null) && (selectionStartCharacterIndex > selectionEndCharacterIndex))
                {
                    var temp = selectionStartCharacterIndex;
                    selectionStartCharacterIndex = selectionEndCharacterIndex;
                    selectionEndCharacterIndex = temp;
                }

                for (var i = 0; i < scrollBar.Value + (Height/LineHeight); i++)
                {
                    if (textContentInformation == null)
                    {
                        break;
                    }

                    if (i >= textContentInformation.Count)
                    {
                        break;
                    }

                    var textToDraw = textContentInformation.GetTextLineToDraw(i, selectionStartCharacterIndex, selectionEndCharacterIndex);
                    // Selection backgrounds go down before the text so the text stays on top.
                    textToDraw.DrawSelection(graphics, palette, (i - scrollBar.Value)*LineHeight, LineHeight);
                    textToDraw.DrawText(graphics, palette, (i - scrollBar.Value)*LineHeight, LineHeight);
                }
            }, null);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            DoPaint(e.Graphics);
        }

        public string Content
        {
            get { return _content; }
        }

        /// <summary>
        /// New content clears the selection and scrolls to the top before rewrapping.
        /// </summary>
        public void SetContent(string content, IList<Hyperlink> hyperlinks)
        {
            _content = content;
            this.hyperlinks = hyperlinks;
            selectionStartCharacterIndex = null;
            selectionEndCharacterIndex = null;
            scrollBar.Value = 0;
            recalculateSplitTextContent();
            Invalidate();
        }

        /// <summary>
        /// Measures a long run of 'X' and divides by the count, so the whole-pixel rounding of
        /// ToSize is spread over many characters. Every character is then treated as this width for
        /// wrapping and hit-testing.
        /// </summary>
        private float getCharWidth()
        {
            if (charWidth == 0)
            {
                var fmt = new StringFormat(StringFormatFlags.MeasureTrailingSpaces);
                var chars = 313 + 133;
                var measureString = Graphics.MeasureString(new string('X', chars), palette.PrimaryFont, int.MaxValue, fmt);
                var width = measureString.ToSize().Width;
                charWidth = ((float) width)/chars;
            }
            return charWidth;
        }

        /// <summary>
        /// Skipped while the width is 0. The line limit is the usable width divided by the
        /// character width, truncated, with the scroll bar's width always reserved. For example,
        /// width 817, bar 17 and character width 8 give 100 characters.
        /// </summary>
        private void recalculateSplitTextContent()
        {
            if (Width == 0)
            {
                return;
            }

            textContentInformation = new SplitTextContent(_content, (int) ((Width - scrollBar.Width)/getCharWidth()), hyperlinks);
            layoutScrollBar();
        }

        /// <summary>
        /// The bar shows only when more lines exist than fit and at least one fits. With Maximum at
        /// count minus 1 and LargeChange at the visible line count, the highest value a user can
        /// reach is count minus visible, the figure maxScroll returns. For example, 50 lines with
        /// 10 visible allow values 0 to 40.
        /// </summary>
        private void layoutScrollBar()
        {
            var visibleLinesShown = Height/LineHeight;
            var haveMoreLines = textContentInformation != null && (visibleLinesShown < textContentInformation.Count && visibleLinesShown > 0);

            if (haveMoreLines)
            {
                scrollBar.Visible = true;
                scrollBar.Maximum = textContentInformation.Count - 1;
                scrollBar.SmallChange = 1;
                scrollBar.LargeChange = visibleLinesShown;
            }
            else
            {
                scrollBar.Visible = false;
                scrollBar.Value = 0;
            }

            scrollBar.Left = Width - scrollBar.Width;
            scrollBar.Height = Height;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            ErrorHandler.DoWithErrorHandling(() =>
            {
                if (scrollBar.Visible)
                {
                    var maxLines = maxScroll();
                    // Each 30 units of delta move one line, so a standard notch of 120 moves 4
                    // lines, and a positive delta scrolls up. The result is clamped to
                    // 0..maxScroll.
                    scrollBar.Value = Math.Max(Math.Min(maxLines, scrollBar.Value - e.Delta/30), 0);
                }
            }, null);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Rewraps for the new width while keeping the same text at the top.
            ErrorHandler.DoWithErrorHandling(recalculateScrollPosition, null);
        }

        /// <summary>
        /// Converts a pixel position to a content offset using the scroll value, line height and
        /// fixed character width. Above the text it gives the first line's start, below the last
        /// line the content end, and past the end of a line's visible text the start of the next
        /// line. Example: character width 8 and x 43 on a line starting at 100 give 100 + 5.375,
        /// truncated to 105.
        /// </summary>
        private int mouseLocationToCharacterIndex(int x, int y)
        {
            if (textContentInformation == null)
            {
                return 0;
            }

            // Integer division truncates toward zero, so y from -1 to -19 with line height 20
            // still maps to the top visible line.
            var lineIndexClicked = scrollBar.Value + y/LineHeight;

            if (lineIndexClicked < 0)
            {
                x = 0;
                lineIndexClicked = 0;
            }
            else if (lineIndexClicked >= textContentInformation.Count)
            {
                return textContentInformation.GetEndContentIndexOfLine(textContentInformation.Count - 1);
            }

            var line = textContentInformation.GetLines(lineIndexClicked, lineIndexClicked + 1)[0];

            float charIndex;
            if (x < 0)
            {
                charIndex = 0;
            }
            else
            {
                charIndex = x/getCharWidth();
            }

            // The line text has its newline trimmed, so a click past it moves to the next line's
            // start, which follows the newline.
            if (charIndex >= line.Length)
            {
                charIndex = 0;
                lineIndexClicked++;
            }

            if (lineIndexClicked >= textContentInformation.Count)
            {
                return textContentInformation.ContentLength;
            }

            return (int) (textContentInformation.GetStartContentIndexOfLine(lineIndexClicked) + charIndex);
        }

        private Hyperlink getHyperlink(int x, int y)
        {
            if (textContentInformation == null)
            {
                return null;
            }

            var contentIndex = mouseLocationToCharacterIndex(x, y);
            return textContentInformation.GetHyperlinkContainingContentIndex(contentIndex);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // While the button is held, movement extends the selection; otherwise the cursor
                // shows whether a link is under it.
                if (isMouseDown)
                {
                    selectionEndCharacterIndex = mouseLocationToCharacterIndex(e.X, e.Y);
                    mouseLocation = e.Location;
                    Invalidate();
                    return;
                }

                var link = getHyperlink(e.X, e.Y);

                if (link != null)
                {
                    Cursor = Cursors.Hand;
                }
                else
                {
                    Cursor = Cursors.IBeam;
                }
            }, null);
        }

        /// <summary>
        /// A press starts a new selection at the pressed offset. The end stays null, so nothing is
        /// highlighted until the mouse moves.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            ErrorHandler.DoWithErrorHandling(() =>
            {
                isMouseDown = true;
                mouseLocation = e.Location;
                selectionStartCharacterIndex = mouseLocationToCharacterIndex(e.X, e.Y);
                selectionEndCharacterIndex = null;
                Invalidate();
            }, null);
        }

        protected override void OnDoubleClick(EventArgs e)
        {
            base.OnDoubleClick(e);
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // Uses the last press or drag position, since the double-click event carries no
                // coordinates.
                var contentIndex = mouseLocationToCharacterIndex(mouseLocation.X, mouseLocation.Y);
                selectWord(contentIndex);
            }, null);
        }

        /// <summary>
        /// Scans left and right from the offset while characters are letters or digits. The
        /// selection runs from the first word character up to the first non-word character after
        /// it. Example: in "foo bar baz" at offset 5 the scans stop at 3 and 7, selecting "bar" as
        /// offsets 4 to 7. On a non-word character the start lands one past the end, and DoPaint's
        /// swap turns that into that single character.
        /// </summary>
        private void selectWord(int contentIndex)
        {
            if (contentIndex >= _content.Length)
            {
                return;
            }

            var currentMinWord = contentIndex;
            while (currentMinWord >= 0)
            {
                if (!char.IsLetterOrDigit(_content[currentMinWord]))
                {
                    break;
                }
                --currentMinWord;
            }
            var currentMaxWord = contentIndex;
            // The forward scan stops at the last index, so it never reads past the content.
            while (currentMaxWord < _content.Length - 1)
            {
                if (!char.IsLetterOrDigit(_content[currentMaxWord]))
                {
                    break;
                }
                currentMaxWord++;
            }

            selectionStartCharacterIndex = currentMinWord + 1;
            selectionEndCharacterIndex = currentMaxWord;

            Invalidate();
        }

        /// <summary>
        /// Only the left button ends a drag. A press without movement leaves the end null, so the
        /// start is cleared too. Releasing over a link invokes its Click action whether or not a
        /// drag was made.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            ErrorHandler.DoWithErrorHandling(() =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    isMouseDown = false;
                    if (selectionEndCharacterIndex == null)
                    {
                        selectionStartCharacterIndex = null;
                    }

                    var hyperlink = getHyperlink(e.X, e.Y);

                    if (hyperlink != null)
                    {
                        hyperlink.Click.Invoke();
                    }
                }
            }, null);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // Ctrl+End sets the bar to its Maximum, Ctrl+Home to its Minimum, and Page Up and
                // Page Down move one screen of lines through scrollBy.
                if (e.Control && e.KeyCode == Keys.End)
                {
                    scrollBar.Value = scrollBar.Maximum;
                }
                else if (e.Control && e.KeyCode == Keys.Home)
                {
                    scrollBar.Value = scrollBar.Minimum;
                }
                else if (e.KeyCode == Keys.PageUp)
                {
                    scrollBy(-Height/LineHeight);
                }
                else if (e.KeyCode == Keys.PageDown)
                {
                    scrollBy(Height/LineHeight);
                }
                else if (isCopyKeyboardGesture(e))
                {
                    // Copying also clears the selection.
                    copySelectionToClipboard();
                    clearSelection();
                }
            }, null);
        }

        /// <summary>
        /// Reports Up and Down as input keys, so Windows Forms delivers them to this control
        /// instead of using them to move focus.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Up:
                case Keys.Down:
                    return true;
                default:
                    return base.IsInputKey(keyData);
            }
        }

        /// <summary>
        /// Moves the top line by count, clamped to 0..maxScroll; does nothing while the bar is
        /// hidden.
        /// </summary>
        private void scrollBy(int count)
        {
            if (!scrollBar.Visible)
            {
                return;
            }
            var maxScreen = maxScroll();

            scrollBar.Value = Math.Max(Math.Min(maxScreen, scrollBar.Value + count), 0);
        }

        /// <summary>
        /// Ctrl+C, Ctrl+X, Ctrl+Insert and Shift+Delete all count as copy.
        /// </summary>
        private static bool isCopyKeyboardGesture(KeyEventArgs keyEventArgs)
        {
            if (keyEventArgs.Control && (keyEventArgs.KeyCode == Keys.C || keyEventArgs.KeyCode == Keys.X || keyEventArgs.KeyCode == Keys.Insert))
            {
                return true;
            }

            if (keyEventArgs.Shift && (keyEventArgs.KeyCode == Keys.Delete))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Highest top-line index that still fills the view: Maximum minus the visible line count
        /// plus 1.
        /// </summary>
        private int maxScroll()
        {
            return scrollBar.Maximum - Height/LineHeight + 1;
        }

        /// <summary>
        /// Public entry for drag-scrolling; runs doScroll through the error handler.
        /// </summary>
        public void Scroll()
        {
            ErrorHandler.DoWithErrorHandling(doScroll, null);
        }

        private void recalculateScrollPosition()
        {
            if (textContentInformation == null)
            {
                return;
            }

            // Line indexes change after rewrapping, so the top line's start offset is read first
            // and its new line looked up afterwards.
            var startContentIndex = textContentInformation.GetStartContentIndexOfLine(scrollBar.Value);

            layoutScrollBar();
            recalculateSplitTextContent();
            scrollBar.Value = textContentInformation.GetLineIndexContainingContentIndex(startContentIndex);

            Invalidate();
        }

        /// <summary>
        /// Copies all content when no selection is set. For a selection, Environment.NewLine first
        /// becomes '\n' and then every '\n' becomes Environment.NewLine, so lone '\n' characters
        /// and full sequences both end as one Environment.NewLine.
        /// </summary>
        private void copySelectionToClipboard()
        {
            var icd = this.Content;

            if (selectionStartCharacterIndex != null && selectionEndCharacterIndex != null)
            {
                icd = Content.Substring(selectionStartCharacterIndex.Value, selectionEndCharacterIndex.Value - selectionStartCharacterIndex.Value);
                icd = icd.Replace(Environment.NewLine, "\n").Replace("\n", Environment.NewLine);
            }
            var dataObject = new DataObject();
            dataObject.SetData(DataFormats.Text, true, icd);
            // The true argument keeps the data on the clipboard after the application exits.
            Clipboard.SetDataObject(dataObject, true);
        }

        private void clearSelection()
        {
            selectionStartCharacterIndex = null;
            selectionEndCharacterIndex = null;
            Invalidate();
        }

        /// <summary>
        /// Scrolls while the cursor is dragged above or below the control on screen. The distance
        /// in whole lines is cubed, so speed grows with distance and the sign keeps the direction.
        /// Example: 45 pixels below with line height 20 gives 2, then 8 lines. Within one line
        /// height of the edge the count is 0, and only the selection end moves.
        /// </summary>
        private void doScroll()
        {
            var screenBounds = PointToScreen(new Point(0, 0));
            var screenBoundsSE = PointToScreen(new Point(Width, Height));

            int lines;

            if (Cursor.Position.Y < screenBounds.Y)
            {
                lines = (Cursor.Position.Y - screenBounds.Y)/LineHeight;
            }
            else if (Cursor.Position.Y > screenBoundsSE.Y)
            {
                lines = (Cursor.Position.Y - screenBoundsSE.Y)/LineHeight;
            }
            else
            {
                return;
            }

            lines = lines*lines*lines;

            var currentLine = scrollBar.Value;
            currentLine += lines;

            var maxLines = maxScroll();

            if (currentLine < 0)
            {
                currentLine = 0;
            }
            else if (currentLine > maxLines)
            {
                currentLine = maxLines;
            }

            // The selection end follows the scroll: the start of the new top line when above, or
            // the end of the last visible line when below.
            if (Cursor.Position.Y < screenBounds.Y)
            {
                selectionEndCharacterIndex = textContentInformation.GetStartContentIndexOfLine(currentLine);
            }
            else if (Cursor.Position.Y > screenBoundsSE.Y)
            {
                selectionEndCharacterIndex = textContentInformation.GetEndContentIndexOfLine(Math.Min((Height/LineHeight) + currentLine, textContentInformation.Count - 1));
            }

            scrollBar.Value = currentLine;
            Invalidate();
        }
    }
}
