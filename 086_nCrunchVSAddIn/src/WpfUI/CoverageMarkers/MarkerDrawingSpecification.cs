/*
 * An immutable value object holding everything needed to draw one coverage marker: the style, a
 * primary and a secondary colour, a bracket colour, the bounding box size, and whether the marker
 * opens or closes a scope. Marker styles such as Rectangle and VerticalLine read it to build their
 * drawings, and ScopeDrawingHelper reads its scope flags and bracket colour. Equals and
 * GetHashCode work over all eight values, so two specifications built from identical inputs
 * compare as equal.
 */
using System.Windows.Media;
using nCrunch.Core.Configuration;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public class MarkerDrawingSpecification
    {
        public MarkerDrawingSpecification(CoverageMarkerStyle style, bool isScopeStart, bool isScopeEnd, double boundaryHeight, double boundaryWidth, Color color, Color secondaryColor, Color bracketColor)
        {
            this.secondaryColor = secondaryColor;
            this.style = style;
            this.color = color;
            this.boundaryWidth = boundaryWidth;
            this.boundaryHeight = boundaryHeight;
            this.isScopeStart = isScopeStart;
            this.isScopeEnd = isScopeEnd;
            this.bracketColor = bracketColor;
        }

        public double BoundaryHeight => boundaryHeight;

        /// <summary>
        /// Gives 80 percent of the height. ScopeDrawingHelper uses it as the vertical span between
        /// the top and bottom brackets; for example, a height of 15 gives 12.
        /// </summary>
        public double AlignedBoundaryHeight => boundaryHeight*0.8;

        public double BoundaryWidth => boundaryWidth;

        public bool IsScopeStart => isScopeStart;

        public bool IsScopeEnd => isScopeEnd;

        public Color Color => color;

        public Color SecondaryColor => secondaryColor;

        public Color BracketColor => bracketColor;

        public CoverageMarkerStyle Style => style;

        private readonly double boundaryHeight;
        private readonly double boundaryWidth;
        private readonly Color color;
        private readonly Color secondaryColor;
        private readonly Color bracketColor;
        private readonly CoverageMarkerStyle style;
        private readonly bool isScopeStart;
        private readonly bool isScopeEnd;

        /// <summary>
        /// Returns false for null or any other type before the reference check. It then compares
        /// every field, and the final IsScopeEnd test is simply the last condition of the same
        /// conjunction.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is MarkerDrawingSpecification))
            {
                return false;
            }

            if (obj == this)
            {
                return true;
            }

            var specification = (MarkerDrawingSpecification)obj;
            if (specification.Color == Color && specification.BoundaryHeight == BoundaryHeight && specification.BoundaryWidth == BoundaryWidth && specification.Style == Style && specification.SecondaryColor == SecondaryColor && specification.BracketColor == BracketColor && IsScopeStart == specification.IsScopeStart)
            {
                return IsScopeEnd == specification.IsScopeEnd;
            }

            return false;
        }

        /// <summary>
        /// This typed overload goes through the object overload, so both follow one rule, and a
        /// null argument returns false.
        /// </summary>
        public bool Equals(MarkerDrawingSpecification other)
        {
            return Equals((object)other);
        }

        /// <summary>
        /// Combines all eight values with XOR and AND. Every part comes from a field that Equals
        /// compares, so equal specifications produce equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            return Color.GetHashCode() ^ SecondaryColor.GetHashCode() ^ BracketColor.GetHashCode() ^ IsScopeStart.GetHashCode() ^ IsScopeEnd.GetHashCode() ^ BoundaryHeight.GetHashCode() ^ BoundaryWidth.GetHashCode() & Style.GetHashCode();
        }
    }
}
