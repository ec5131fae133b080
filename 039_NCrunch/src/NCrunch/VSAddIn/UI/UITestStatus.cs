/*
 * Enumerates the test states shown in the UI.
 */
namespace nCrunch.VSAddIn.UI
{
    public enum UITestStatus
    {
        NotRun,
        Ignored,
        RunningForFirstTime,
        Pass,
        PassAndOutOfDate,
        PassAndRunning,
        Fail,
        FailAndOutOfDate,
        FailAndRunning,
        /// <summary>
        /// The other members take 0 to 8, so 9 and 10 are unused.
        /// </summary>
        BuildFailed = 11
    }
}
