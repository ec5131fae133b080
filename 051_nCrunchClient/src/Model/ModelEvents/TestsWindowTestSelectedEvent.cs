/*
 * Shared event naming the test selected in the tests window; its summary is built with
 * ToStringWithNullTolerance rather than ToString.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.ModelEvents
{
    public class TestsWindowTestSelectedEvent : SharedEvent
    {
        public TestsWindowTestSelectedEvent(TestName selectedTest)
        {
            SelectedTest = selectedTest;
        }

        public TestName SelectedTest { get; }

        protected override string GetEventSummary()
        {
            return SelectedTest.ToStringWithNullTolerance();
        }
    }
}
