/*
 * Maps a test's flags to a single display status.
 */
using nCrunch.Client.Model;

namespace nCrunch.Client.UI
{
    public static class TestStatusMapper
    {
        /// <summary>
        /// Checks in this order: ignored, executing, has run, and otherwise NotRun. While a test is
        /// executing, an earlier result picks PassAndRunning or FailAndRunning, and with none it is
        /// RunningForFirstTime. A test that has run and is out of date gets the OutOfDate form of
        /// its last result. IsOutOfDate must have a value once a test has run.
        /// </summary>
        public static ModelTestStatus GetStatus(ModelTest test)
        {
            if (test.IsIgnored)
                return ModelTestStatus.Ignored;

            if (test.IsExecuting)
            {
                if (test.HasRun)
                {
                    if (test.ExecutionOutput.IsPass)
                        return ModelTestStatus.PassAndRunning;

                    if (!test.ExecutionOutput.IsPass)
                        return ModelTestStatus.FailAndRunning;
                }

                return ModelTestStatus.RunningForFirstTime;
            }

            if (test.HasRun)
            {
                if (test.IsOutOfDate.Value)
                {
                    if (test.ExecutionOutput.IsPass)
                        return ModelTestStatus.PassAndOutOfDate;

                    if (!test.ExecutionOutput.IsPass)
                        return ModelTestStatus.FailAndOutOfDate;
                }

                if (test.ExecutionOutput.IsPass)
                    return ModelTestStatus.Pass;

                if (!test.ExecutionOutput.IsPass)
                    return ModelTestStatus.Fail;
            }

            return ModelTestStatus.NotRun;
        }
    }
}
