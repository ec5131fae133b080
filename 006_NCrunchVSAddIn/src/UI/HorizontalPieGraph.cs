/*
 * Double-buffered control that paints each section as a horizontal band whose width is its share
 * of the summed values, left to right. SetSections stores the array and repaints; RefreshData only
 * repaints, for when section objects were changed in place. OnPaint hands its Graphics to DoPaint,
 * which is public so other code can paint the graph onto its own surface. With no sections or a
 * zero total it fills the back colour instead, and the border is drawn last, on top.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI
{
    public class HorizontalPieGraph : Control
    {
        private PieSection[] _sections;

        public HorizontalPieGraph()
        {
            DoubleBuffered = true;
            BorderColor = Color.Black;
        }

        public bool DrawBorder { get; set; } = true;

        public Color BorderColor { get; set; }

        public void DoPaint(Graphics graphics)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                using (new PerformanceCriticalSection("HorizontalPieGraph.OnPaint", 100))
                {
                    if (_sections != null)
                    {
                        var sum = _sections.Sum(s => s.Value);
                        if (sum > 0)
                        {
                            // The border takes one pixel on each side, so a 102-pixel-wide control
                            // leaves 100 pixels for the bands, starting at x = 1.
                            var borderInset = DrawBorder ? 2 : 0;
                            var availableWidth = Width - borderInset;

                            float chunkLocation = DrawBorder ? 1 : 0;
                            float sectionLocationY = DrawBorder ? 1 : 0;

                            foreach (var section in _sections)
                            {
                                var solidBrush = new SolidBrush(Color.FromArgb(section.Color.ToArgb()));

                                // Values 1 and 3 across 100 pixels give bands of 25 and 75, the
                                // second starting at 26 when there is a border.
                                var chunkSize = section.Value / (float) sum * availableWidth;
                                // A zero-value section draws nothing and leaves the next band's
                                // start where it was.
                                if (chunkSize > 0)
                                    graphics.FillRectangle(solidBrush, chunkLocation, sectionLocationY,
                                        chunkLocation + chunkSize, Height - borderInset);

                                chunkLocation += chunkSize;
                            }
                        }
                        else
                        {
                            fillBackground(graphics);
                        }
                    }
                    else
                    {
                        fillBackground(graphics);
                    }

                    if (DrawBorder)
                        graphics.DrawRectangle(new Pen(BorderColor), 0, 0, Width - 1, Height - 1);
                }
            });
        }

        private void fillBackground(Graphics graphics)
        {
            var brush = new SolidBrush(BackColor);
            graphics.FillRectangle(brush, 0, 0, Width, Height);
        }

        public void SetSections(PieSection[] sections)
        {
            _sections = sections;
            Invalidate();
        }

        public void RefreshData()
        {
            Invalidate();
        }

        public PieSection[] Sections => _sections;

        protected override void OnPaint(PaintEventArgs e)
        {
            DoPaint(e.Graphics);
        }
    }
}
