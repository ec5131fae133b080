/*
 * Immutable shared event that asks for navigation to an Rdi scope frame for a test, carrying a
 * progress activity id and the frame the navigation started from.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.RuntimeDataInspection;
using System;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
    public class NavigateToRdiScopeFrameRequestedEvent : SharedEvent
    {
        public NavigateToRdiScopeFrameRequestedEvent(RdiScopeFrameIdentifier frameIdentifier, TestName test, Guid progressActivityId, RdiScopeFrameIdentifier navigationOrigin)
        {
            FrameIdentifier = frameIdentifier;
            Test = test;
            ProgressActivityId = progressActivityId;
            NavigationOrigin = navigationOrigin;
        }

        public RdiScopeFrameIdentifier FrameIdentifier { get; }

        public RdiScopeFrameIdentifier NavigationOrigin { get; }

        public TestName Test { get; }

        public Guid ProgressActivityId { get; }

        /// <summary>
        /// The summary names only the target frame; the test, origin and activity id are left out.
        /// </summary>
        protected override string GetEventSummary()
        {
            return FrameIdentifier.ToString();
        }
    }
}
