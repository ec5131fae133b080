/*
 * Both methods have empty bodies, so calling them has no effect.
 */
namespace nCrunch.Common
{
    public static class DebuggerLaunch
    {
        public static void WhenNotReleaseAndRunningUnderNCrunch()
        {
        }

        public static void WhenNotRelease()
        {
        }
    }
}
