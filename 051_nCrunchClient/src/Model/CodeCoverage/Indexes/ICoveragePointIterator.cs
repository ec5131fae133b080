/*
 * A cursor over coverage points: read the current line and member, and advance with Next until
 * IsEnd; the generic form also reads or updates the current point.
 */
namespace nCrunch.Client.Model.CodeCoverage.Indexes
{
    public interface ICoveragePointIterator
    {
        int CurrentLineIndex { get; }
        ModelCodeMember CurrentCodeMember { get; }
        void Next();
        bool IsEnd { get; }
    }

    public interface ICoveragePointIterator<TPointType> : ICoveragePointIterator
    {
        TPointType GetCoveragePoint();
        bool TryUpdateCoveragePoint(TPointType point);
    }
}
