/*
 * Pairs a test with an execution time; a flag separates "no time recorded" from a recorded time.
 */
namespace nCrunch.Client.Model.CodeCoverage.UI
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
            // ExecutionTime stays 0 here, so check NoExecutionTime before reading it.
            NoExecutionTime = true;
        }
    }
}
