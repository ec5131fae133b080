/*
 * Holds one coverage marker: the Drawing a style produced, the left and top offsets at which to
 * place it, and an Image. MarkerDrawingFactory fills in the Image afterwards by layering a
 * transparent hit area over the drawing.
 */
using System.Windows.Media;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public class MarkerDrawing
    {
        private DrawingImage _image;
        private Drawing _drawing;
        private double _leftMargin;
        private double _topMargin;

        /// <summary>
        /// Image stays null here and is set later through its public setter.
        /// </summary>
        public MarkerDrawing(Drawing drawingImage, double leftMargin, double topMargin)
        {
            LeftMargin = leftMargin;
            Drawing = drawingImage;
            TopMargin = topMargin;
        }

        public DrawingImage Image
        {
            get { return _image; }
            set { _image = value; }
        }

        public Drawing Drawing
        {
            get { return _drawing; }
            private set { _drawing = value; }
        }

        public double LeftMargin
        {
            get { return _leftMargin; }
            private set { _leftMargin = value; }
        }

        public double TopMargin
        {
            get { return _topMargin; }
            private set { _topMargin = value; }
        }
    }
}
