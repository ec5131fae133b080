/*
 * Pairs a simplified test with its execution time, or marks that no time is known.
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

        /// <summary>
        /// NoExecutionTime is set and ExecutionTime stays 0.
        /// </summary>
        public SimplifiedTestWithExecutionTime(SimplifiedTest test)
        {
            Test = test;
            NoExecutionTime = true;
        }
    }
}
