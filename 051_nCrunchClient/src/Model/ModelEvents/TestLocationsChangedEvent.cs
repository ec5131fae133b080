/*
 * Routed event carrying the code members whose test locations changed; the summary is their count,
 * so the list must be non-null.
 */
using System.Collections.Generic;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.ModelEvents
{
    public class TestLocationsChangedEvent : RoutedEvent
    {
        public TestLocationsChangedEvent(IList<ModelCodeMember> affectedCodeMembers)
        {
            AffectedCodeMembers = affectedCodeMembers;
        }

        public IList<ModelCodeMember> AffectedCodeMembers { get; private set; }

        protected override string GetEventSummary()
        {
            return AffectedCodeMembers.Count.ToString();
        }
    }
}
