/*
 * Lists the outcomes a console run can report, from success to each kind of failure.
 */
using System.Reflection;

namespace NCrunch.Console
{
    [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public enum ConsoleReturnResult
    {
        OK,
        BuildFailure,
        TestFailure,
        GeneralFailure,
        LicenseFailure,
        TestsNotRun,
        ConfigurationError
    }
}
