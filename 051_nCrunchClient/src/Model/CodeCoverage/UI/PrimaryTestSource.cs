/*
 * Where the primary test comes from, if anywhere; FallBack, FirstFailing and TestsWindow alias
 * existing values.
 */
namespace nCrunch.Client.Model.CodeCoverage.UI
{
    public enum PrimaryTestSource
    {
        NoTestsAvailable,
        SelectedInTestsWindow,
        FirstFailingTest,
        FirstAvailableTest,

        FallBack = FirstAvailableTest, FirstFailing = FirstFailingTest, TestsWindow = SelectedInTestsWindow
    }
}
