/*
 * Not-run check always returns false, so a run never ends as TestsNotRun.
 */
namespace NCrunch.Console
{
    public class ConsoleOutputIgnoreNotRunTests : ConsoleOutput
    {
        protected override bool DetermineTestNotRunResult()
        {
            return false;
        }
    }
}
