/*
 * Immutable bundle of every input a coverage marker drawing needs: style, scope start and end
 * flags, boundary size and four colours. The marker styles read it in GetDrawing, and
 * ScopeDrawingHelper uses its scope flags, bracket colours and AlignedBoundaryHeight to place
 * brackets. Equality and hashing cover all nine fields, so two separately built specifications
 * holding the same values compare equal.
 */
using nCrunch.Core;
using nCrunch.Core.Configuration;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public class MarkerDrawingSpecification
    {
        private double _boundaryHeight;
        private double _boundaryWidth;
        private LightweightColor _color;
        private LightweightColor _secondaryColor;
        private LightweightColor _openBracketColor;
        private LightweightColor _closeBracketColor;
        private CoverageMarkerStyle _style;
        private bool _isScopeStart;
        private bool _isScopeEnd;

        public MarkerDrawingSpecification( CoverageMarkerStyle style, bool isScopeStart, bool isScopeEnd, double boundaryHeight, double boundaryWidth, LightweightColor color, LightweightColor secondaryColor, LightweightColor openBracketColor, LightweightColor closeBracketColor )
        {
            _secondaryColor = secondaryColor;
            _style = style;
            _color = color;
            _boundaryWidth = boundaryWidth;
            _boundaryHeight = boundaryHeight;
            _isScopeStart = isScopeStart;
            _isScopeEnd = isScopeEnd;
            _openBracketColor = openBracketColor;
            _closeBracketColor = closeBracketColor;
        }

        public double BoundaryHeight => _boundaryHeight;

        /// <summary>
        /// Eighty percent of the boundary height, the height that scope brackets are laid out
        /// against; a height of 20 gives 16.
        /// </summary>
        public double AlignedBoundaryHeight => _boundaryHeight * 0.8;

        public double BoundaryWidth => _boundaryWidth;

        public bool IsScopeStart => _isScopeStart;

        public bool IsScopeEnd => _isScopeEnd;

        public LightweightColor Color => _color;

        public LightweightColor SecondaryColor => _secondaryColor;

        public LightweightColor OpenBracketColor => _openBracketColor;

        public LightweightColor CloseBracketColor => _closeBracketColor;

        public CoverageMarkerStyle Style => _style;

        public override bool Equals( object obj )
        {
            // Anything that is not a specification, including null, is unequal; the is-check fails
            // on null, so the cast below cannot throw.
            if ( !( obj is MarkerDrawingSpecification ) )
                return false;

            // Reference shortcut: the same instance is equal to itself without comparing fields.
            if ( obj == this )
                return true;

            var other = (MarkerDrawingSpecification)obj;

            // Doubles are compared exactly, so sizes that differ only by rounding error count as
            // different specifications.
            return other.Color == Color &&
                   other.BoundaryHeight == BoundaryHeight &&
                   other.BoundaryWidth == BoundaryWidth &&
                   other.Style == Style &&
                   other.SecondaryColor == SecondaryColor &&
                   other.OpenBracketColor == OpenBracketColor &&
                   other.CloseBracketColor == CloseBracketColor &&
                   IsScopeStart == other.IsScopeStart &&
                   IsScopeEnd == other.IsScopeEnd;
        }

        public bool Equals( MarkerDrawingSpecification other )
        {
            // Typed overload that rejects null and then delegates to the object overload, so both
            // overloads follow one rule.
            return other != null && Equals( (object)other );
        }

        /// <summary>
        /// Combines hash codes of the fields that Equals compares, so equal specifications yield
        /// equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            return Color.GetHashCode() ^
                   SecondaryColor.GetHashCode() ^
                   OpenBracketColor.GetHashCode() ^
                   CloseBracketColor.GetHashCode() ^
                   IsScopeStart.GetHashCode() ^
                   IsScopeEnd.GetHashCode() ^
                   BoundaryHeight.GetHashCode() ^
                   BoundaryWidth.GetHashCode() &
                   Style.GetHashCode();
        }
    }
}
