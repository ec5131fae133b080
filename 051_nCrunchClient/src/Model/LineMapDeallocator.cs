/*
 * Frees old line maps held by code members' line trackers once processing has gone quiet. Each
 * processed or removed task schedules the check on a TimeDelayedSlidingAction with a two-minute
 * delay. When the check fires, it is queued as a core action. It does nothing if any task is still
 * being processed; otherwise it asks every code member in the snapshot to clean up its maps.
 */
using System;
using System.Linq;
using nCrunch.Client.Model.DelayedBuild;
using nCrunch.Client.Processing;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core;
using nCrunch.Core.ProjectItems;
using nCrunch.Core.Threading;

namespace nCrunch.Client.Model
{
    public class LineMapDeallocator
    {
        private readonly ISnapshot _snapshot;

        private TimeDelayedSlidingAction<object> _slidingDeallocationAction;

        private TimeSpan _deallocationDelay = new TimeSpan(0, 2, 0);

        public LineMapDeallocator()
        {
            _snapshot = ServiceLocator.Get<ISnapshot>();
            _slidingDeallocationAction = new TimeDelayedSlidingAction<object>(false);

            EventRouter.SubscribeTo<TaskProcessedEvent>(e => { processingQueueChanged(); });
            EventRouter.SubscribeTo<TasksRemovedFromQueueEvent>(e => { processingQueueChanged();});
        }

        private void processingQueueChanged()
        {
            // Every queue change schedules the check again with the same two-minute delay.
            _slidingDeallocationAction.ScheduleAction(checkForLineMapDeallocation, null, _deallocationDelay);
        }

        private void checkForLineMapDeallocation(object notUsed)
        {
            QueuedActionHandler.QueueCoreAction(() =>
            {
                var queue = ServiceLocator.Get<IProcessingQueue>();
                // Returning here leaves the maps in place while work is running. A later queue
                // change schedules another check.
                if (queue.Tasks.Any(t => t.IsBeingProcessed))
                    return;

                var members =
                    _snapshot.SnapshotComponents.SelectMany(c => c.Members).Where(m => m is CodeMember);

                foreach (CodeMember member in members)
                {
                    // The argument is the tracker's highest version number minus one, for example
                    // 4 when the highest is 5.
                    var cleanedUpMaps = member.LineTracker.CleanupMaps(member.LineTracker.HighestVersionNumber - 1);
                    if (cleanedUpMaps > 0)
                    {
                        Logger.LogLine("Cleaned up {0} line maps for {1}", cleanedUpMaps, member.FilePath);
                    }
                }
            }, false);
        }
    }
}
