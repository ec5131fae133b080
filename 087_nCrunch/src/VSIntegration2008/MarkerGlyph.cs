/*
 * Records the position, size and coverage marker of one drawn glyph and tests whether a point
 * falls within it.
 */
using nCrunch.Client.Model.CodeCoverage.UI;

namespace nCrunch.VSIntegration2008
{
    internal sealed class MarkerGlyph 
    {
        private int _x;
        private int _y;
        private int _width;
        private int _height;
        private CoverageMarker _marker;

        public int GetX()
        {
            return _x;
        }

        public void SetX(int x)
        {
            _x = x;
        }

        public int GetY()
        {
            return _y;
        }

        public void SetY(int y)
        {
            _y = y;
        }

        public int GetWidth()
        {
            return _width;
        }

        public void SetWidth(int width)
        {
            _width = width;
        }

        public int GetHeight()
        {
            return _height;
        }

        public void SetHeight(int height)
        {
            _height = height;
        }

        public CoverageMarker GetMarker()
        {
            return _marker;
        }

        public void SetMarker(CoverageMarker marker)
        {
            _marker = marker;
        }

        /// <summary>
        /// Accepts points from 2 pixels before each edge to 5 pixels past it; for a 10 by 10 glyph
        /// at x 0, y 100, x may be -2 to 15 and y 98 to 115.
        /// </summary>
        public bool HitTest(int screenX, int screenY)
        {
            return (screenX >= (GetX() - 2) && screenX <= (GetX() + GetWidth() + 5) &&
               screenY >= (GetY() - 2) && screenY <= (GetY() + GetHeight() + 5));            
        }
    }
}
