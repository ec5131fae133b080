/*
 * Keeps the request data of open overlays and republishes events when test data they depend on
 * changes. Overlays are added through TrackOverlayForRequest, which ignores a repeated request id,
 * and removed when a closed event carries their id. New test results trigger a frame refresh for
 * overlays that show or aggregate that test. Updated test data triggers a status event for
 * overlays whose test, or whose aggregation's selected test, matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
    public class RdiOverlayTracker
    {
        private List<RdiPersistentScopeFrameRequestData> _openOverlays = new List<RdiPersistentScopeFrameRequestData>();

        public RdiOverlayTracker()
        {
            EventRouter.SubscribeTo<TestResultsRegisteredEvent>(testResultsRegistered);
            EventRouter.SubscribeTo<TestDataUpdatedEvent>(testDataUpdated);

            EventRouter.SubscribeTo<RdiOverlayClosedEvent>(overlayClosed);
        }

        private void overlayClosed(RdiOverlayClosedEvent e)
        {
            _openOverlays.RemoveAll(o => o.RequestId == e.FrameRequestId);
        }

        public void TrackOverlayForRequest(RdiPersistentScopeFrameRequestData request)
        {
            if (_openOverlays.Any(o => o.RequestId == request.RequestId))
            {
                return;
            }

            _openOverlays.Add(request);
        }

        private void testResultsRegistered(TestResultsRegisteredEvent e)
        {
            // Walks a snapshot, so handlers run during Publish can add or remove overlays without
            // breaking the loop.
            foreach (var openOverlay in _openOverlays.ToArray())
            {
                var updatedAggregatedDataView = openOverlay.Aggregation?.AggregatedTests.Contains(e.Test) ?? false;

                if (updatedAggregatedDataView)
                {
                    // The aggregation is invalidated before the refresh event so that the refresh
                    // sees the change.
                    openOverlay.Aggregation.InvalidateTest(e.Test);
                }

                if (openOverlay.Test != e.Test && !updatedAggregatedDataView)
                {
                    continue;
                }

                EventRouter.Publish(new RdiScopeFrameRefreshRequestedEvent(openOverlay));
            }
        }

        private void testDataUpdated(TestDataUpdatedEvent e)
        {
            foreach (var updatedTest in e.UpdatedTests)
            {
                foreach (var openOverlay in _openOverlays)
                {
                    // Publishes once per matching overlay and test pair, so a test shown by two
                    // overlays produces two status events.
                    if (updatedTest.TestName != openOverlay.Test &&
                        (openOverlay.Aggregation == null || openOverlay.Aggregation.SelectedTest != updatedTest.TestName))
                    {
                        continue;
                    }

                    EventRouter.Publish(new RdiTestStatusUpdatedEvent(new SimplifiedTest(updatedTest)));
                }
            }
        }
    }
}
