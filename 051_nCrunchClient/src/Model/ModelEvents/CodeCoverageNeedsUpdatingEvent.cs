/*
 * A data-free shared event that requests a code coverage update.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.ModelEvents
{
    public class CodeCoverageNeedsUpdatingEvent : SharedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
