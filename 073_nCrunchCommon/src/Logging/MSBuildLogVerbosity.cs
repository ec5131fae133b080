/*
 * Build log verbosity levels; Off is declared last, so comparing ordinals ranks it above
 * Diagnostic.
 */
namespace nCrunch.Common.Logging
{
    public enum MSBuildLogVerbosity
    {
        Quiet,
        Minimal,
        Normal,
        Detailed,
        Diagnostic,
        Off
    }
}
