/*
 * An immutable pair of X and Y doubles, set once in the constructor.
 */
namespace nCrunch.Common
{
    public class Coordinate
    {
        public double X { get; }
        public double Y { get; }

        public Coordinate(double x, double y)
        {
            X = x;
            Y = y;
        }
    }
}
