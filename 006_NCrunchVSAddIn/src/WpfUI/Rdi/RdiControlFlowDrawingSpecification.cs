/*
 * An immutable value key that describes one connector image: its extents, line height, thickness,
 * color and direction. RdiControlFlowDrawingFactory uses it as a dictionary key, so Equals and
 * GetHashCode decide when connectors share a cached drawing.
 */
using nCrunch.Core;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public struct RdiControlFlowDrawingSpecification
    {
        public RdiControlFlowDrawingSpecification(double horizontalLength, double verticalLength, double lineHeight, double lineThickness, LightweightColor color, bool goesForward, bool goesDown)
        {
            VerticalLength = verticalLength;
            HorizontalLength = horizontalLength;
            Color = color;
            // The goesForward argument becomes GoesRight.
            GoesRight = goesForward;
            GoesDown = goesDown;
            LineHeight = lineHeight;
            LineThickness = lineThickness;
        }

        public double VerticalLength { get; }
        public double HorizontalLength { get; }
        public double LineHeight { get; }
        public double LineThickness { get; }
        public LightweightColor Color { get; }

        public bool GoesRight { get; }
        public bool GoesDown { get; }

        /// <summary>
        /// Doubles are compared exactly, so a tiny difference in length gives a separate cache
        /// entry. LineHeight is not compared, so specifications that differ only in LineHeight
        /// count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is RdiControlFlowDrawingSpecification)
            {
                var other = (RdiControlFlowDrawingSpecification)obj;
                return VerticalLength == other.VerticalLength &&
                       HorizontalLength == other.HorizontalLength &&
                       LineThickness == other.LineThickness &&
                       Color == other.Color &&
                       GoesRight == other.GoesRight &&
                       GoesDown == other.GoesDown;
            }

            return false;
        }

        /// <summary>
        /// Mixes the same fields that Equals compares, so equal specifications always produce equal
        /// hashes.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 238180636;
            hashCode = hashCode * -1521134295 + VerticalLength.GetHashCode();
            hashCode = hashCode * -1521134295 + HorizontalLength.GetHashCode();
            hashCode = hashCode * -1521134295 + LineThickness.GetHashCode();
            hashCode = hashCode * -1521134295 + Color.GetHashCode();
            hashCode = hashCode * -1521134295 + GoesRight.GetHashCode();
            hashCode = hashCode * -1521134295 + GoesDown.GetHashCode();
            return hashCode;
        }

        public static bool operator ==(RdiControlFlowDrawingSpecification left, RdiControlFlowDrawingSpecification right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(RdiControlFlowDrawingSpecification left, RdiControlFlowDrawingSpecification right)
        {
            return !(left == right);
        }
    }
}
