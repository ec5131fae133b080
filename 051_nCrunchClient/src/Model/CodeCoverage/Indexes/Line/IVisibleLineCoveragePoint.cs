/*
 * A coverage point shown on a line, giving its test and an unsigned execution time.
 */
namespace nCrunch.Client.Model.CodeCoverage.Indexes.Line
{
    public interface IVisibleLineCoveragePoint
    {
        uint GetExecutionTime();
        ModelTest GetTest();
    }
}
