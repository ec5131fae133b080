/*
 * Provides two progress sinks for hot spots generation: one silently discards updates, the other
 * clamps the percentage to 0–100 and publishes it through the event router.
 */
using nCrunch.Client.UI.HotSpots.Events;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.HotSpots
{
    public class HotSpotsNoProgressUpdates : IHotSpotsProgressUpdater
    {
        public void UpdateProgress(int percentage)
        {
        }
    }

    public class HotSpotsProgressUpdater : IHotSpotsProgressUpdater
    {
        public void UpdateProgress(int percentage)
        {
            EventRouter.Publish(new HotSpotsUpdateProgressEvent(ensurePercentageIsWithinBounds(percentage)));
        }

        /// <summary>
        /// Clamps the value to 0–100, for example 101 becomes 100 and -3 becomes 0.
        /// </summary>
        private static int ensurePercentageIsWithinBounds(int percentage)
        {
            if (percentage < 0)
            {
                return 0;
            }
            if (percentage > 100)
            {
                return 100;
            }
            return percentage;
        }
    }
}
