/*
 * A shared event with no payload that acts only as a signal; its summary is null.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.TestTree
{
    public class HotSpotsTestsWindowToggleInclusionEvent : SharedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
