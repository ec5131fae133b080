/*
 * Pairs a SimplifiedTest with an execution time. The second constructor sets NoExecutionTime to
 * mark that no time is known and leaves ExecutionTime at zero.
 */
namespace nCrunch.Client.Model.CodeCoverage
{
    public class SimplifiedTestWithExecutionTime
    {
        public readonly SimplifiedTest Test;
        public readonly uint ExecutionTime;
        public readonly bool NoExecutionTime;

        public SimplifiedTestWithExecutionTime(SimplifiedTest test, uint executionTime)
        {
            Test = test;
            ExecutionTime = executionTime;
            NoExecutionTime = false;
        }

        public SimplifiedTestWithExecutionTime(SimplifiedTest test)
        {
            Test = test;
            NoExecutionTime = true;
        }
    }
}
