/*
 * Event reporting a change in UI scale from OriginalScale to NewScale.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI
{
    public class UiScalingChangedEvent : SharedEvent
    {
        public double OriginalScale { get; }
        public double NewScale { get; }

        public UiScalingChangedEvent()
        {
            OriginalScale = 0.0;
            NewScale = 0.0;
        }

        public UiScalingChangedEvent(double originalScale, double newScale)
        {
            OriginalScale = originalScale;
            NewScale = newScale;
        }

        protected override string GetEventSummary()
        {
            return null;
        }

        public bool IsScalingUnchanged()
        {
            // A NewScale of 0, as left by the parameterless constructor, counts as unchanged.
            return OriginalScale == NewScale || NewScale == 0.0;
        }

        public double GetScalingFactor()
        {
            // Example: a change from 1.0 to 1.5 gives 1.5. Check IsScalingUnchanged first, because
            // with both scales at 0 the division yields NaN.
            return NewScale / OriginalScale;
        }
    }
}
