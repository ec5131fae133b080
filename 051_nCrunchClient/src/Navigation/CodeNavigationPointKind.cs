/*
 * Kinds of code location to navigate to; Test, FailingTest and BuildOrTestFailure alias the first
 * three.
 */
namespace nCrunch.Client.Navigation
{
    public enum CodeNavigationPointKind
    {
        TestEntryLocation,
        FailingTestEntryLocation,
        TestFailurePoint,
        BuildFailure,

        Test = TestEntryLocation, FailingTest = FailingTestEntryLocation, BuildOrTestFailure = TestFailurePoint
    }
}
