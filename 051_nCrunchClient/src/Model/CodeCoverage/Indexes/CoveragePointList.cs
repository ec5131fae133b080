/*
 * Holds the head point of a linked coverage chain; null means empty.
 */
namespace nCrunch.Client.Model.CodeCoverage.Indexes
{
    public abstract class CoveragePointList
    {
        public CoveragePoint FirstPoint;

        public CoveragePointList(CoveragePoint firstPoint)
        {
            FirstPoint = firstPoint;
        }
    }
}
