/*
 * Carries a single progress value for a hot-spots update through the shared event pipe; its event
 * summary is null.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.HotSpots
{
    public class HotSpotsUpdateProgressEvent : SharedEvent
    {
        private readonly int progress;

        public HotSpotsUpdateProgressEvent(int progress)
        {
            this.progress = progress;
        }

        public int Progress 
        {
            get { return progress; }
        }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
