/*
 * Holds the font, text brush and background brush for drawing a grid cell.
 */
using System.Drawing;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Columns
{
    public class TreeGridTextFormat
    {
        public Font Font { get; set; }
        public Brush TextBrush { get; set; }
        public Brush BackgroundBrush { get; set; }
    }
}
