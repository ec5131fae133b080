#if NCRUNCH1491_OR_GREATER
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI
{
    public class RiderStatusIconWindowRequestedEvent : SharedEvent
    {
        private readonly int x;
        private readonly int y;

        public RiderStatusIconWindowRequestedEvent(int x, int y)
        {
            this.y = y;
            this.x = x;
        }

        public int X => x;

        public int Y => y;

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
#endif
