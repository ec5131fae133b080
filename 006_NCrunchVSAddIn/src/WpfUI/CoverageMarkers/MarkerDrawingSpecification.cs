/*
 * Value object describing one marker: style, scope flags, boundary size, four colors and a height
 * scale. MarkerDrawingFactory uses it as a dictionary key, so Equals and GetHashCode decide when
 * two requests share one cached drawing. Values are set once in the constructor and exposed
 * through read-only properties.
 */
using nCrunch.Core;
using nCrunch.Core.Configuration;
using System.Windows.Media;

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
        private double _boundaryHeightScale;

        /// <summary>
        /// boundaryHeightScale defaults to 0.8 and affects only AlignedBoundaryHeight.
        /// </summary>
        public MarkerDrawingSpecification(CoverageMarkerStyle style, bool isScopeStart, bool isScopeEnd, double boundaryHeight, double boundaryWidth, LightweightColor color, LightweightColor secondaryColor, LightweightColor openBracketColor, LightweightColor closeBracketColor, double boundaryHeightScale = 0.8)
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
            _boundaryHeightScale = boundaryHeightScale;
        }

        public double BoundaryHeight => this._boundaryHeight;

        /// <summary>
        /// Height used for the hit box and the scope brackets; a boundary height of 20 at the
        /// default scale gives 16.
        /// </summary>
        public double AlignedBoundaryHeight => _boundaryHeight * _boundaryHeightScale;

        public double BoundaryWidth => this._boundaryWidth;

        public bool IsScopeStart => this._isScopeStart;

        public bool IsScopeEnd => this._isScopeEnd;

        public LightweightColor Color => this._color;

        public LightweightColor SecondaryColor => this._secondaryColor;

        public LightweightColor OpenBracketColor => this._openBracketColor;

        public LightweightColor CloseBracketColor => this._closeBracketColor;

        public CoverageMarkerStyle Style => this._style;

        /// <summary>
        /// The height scale is compared, so specifications differing only in scale do not share a
        /// cached drawing.
        /// </summary>
        public override bool Equals(object obj)
        {
            // The type check also returns false for null.
            if (!(obj is MarkerDrawingSpecification))
                return false;

            // The same instance is equal without comparing any fields.
            if (object.ReferenceEquals(obj,this))
                return true;

            var other = (MarkerDrawingSpecification)obj;
            // Doubles are compared exactly, so heights of 16 and 16.0000001 produce separate cache
            // entries.
            return other.Color == this.Color &&
                other.BoundaryHeight == this.BoundaryHeight &&
                other.BoundaryWidth == this.BoundaryWidth &&
                other.Style == this.Style &&
                other.SecondaryColor == this.SecondaryColor &&
                other.OpenBracketColor == this.OpenBracketColor &&
                other.CloseBracketColor == this.CloseBracketColor &&
                this.IsScopeStart == other.IsScopeStart &&
                this.IsScopeEnd == other.IsScopeEnd &&
                this._boundaryHeightScale == other._boundaryHeightScale;
        }

        /// <summary>
        /// The typed overload delegates to the object version, so both give the same answer,
        /// including false for null.
        /// </summary>
        public bool Equals(MarkerDrawingSpecification other)
        {
            return Equals((object)other);
        }

        public override int GetHashCode()
        {
            // Only fields that Equals also compares feed the hash, so equal specifications always
            // hash alike. Specifications that differ only in scale fall into the same bucket and
            // are told apart by Equals.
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
