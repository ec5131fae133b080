/*
 * Maps a UITest's flags to one display status in fixed precedence: ignored first, then executing
 * (split by whether a prior result exists and passed), then completed runs split by out-of-date
 * and pass, and NotRun last.
 */
using nCrunch.Client.Model;

namespace nCrunch.VSAddIn.UI
{
    public static class TestStatusMapper
    {
        public static UITestStatus GetStatus(UITest test)
        {
            // Ignored takes precedence even over a test that is currently executing.
            if (test.IsIgnored)
                return UITestStatus.Ignored;

            if (test.IsExecuting)
            {
                if (test.HasRun)
                    return test.ExecutionOutput.IsPass ? UITestStatus.PassAndRunning : UITestStatus.FailAndRunning;
                else
                    return UITestStatus.RunningForFirstTime;
            }

            if (test.HasRun)
            {
                if (test.IsOutOfDate.Value)
                {
                    return test.ExecutionOutput.IsPass ? UITestStatus.PassAndOutOfDate : UITestStatus.FailAndOutOfDate;
                }
                else
                {
                    return test.ExecutionOutput.IsPass ? UITestStatus.Pass : UITestStatus.Fail;
                }
            }
            else
            {
                return  UITestStatus.NotRun;
            }
        }
    }
}
