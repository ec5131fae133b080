using nCrunch.Client.UI;
using nCrunch.Common.EventPiping;
using nCrunch.RiderIntegration.Editor;
using nCrunch.RiderIntegration.Events;

namespace nCrunch.RiderIntegration.Scaling
{
    /// <summary>
    /// The plug-in's windows scale as Rider's tool windows do: by the factor Rider last reported for
    /// them (1 until it has); the windows are told when it changes.
    /// </summary>
    public class RiderUIScaling : TrackedEditorScaling
    {
        public RiderUIScaling() : base(1)
        {
            EventRouter.SubscribeTo<RiderToolWindowScalingChangedEvent>(scalingChanged, EventSubscriptionThread.UIThread);
        }

        private void scalingChanged(RiderToolWindowScalingChangedEvent e)
        {
            if (e.ScalingFactor == ScalingFactor)
                return;

            var originalScale = ScalingFactor;
            ScalingFactor = e.ScalingFactor;
            EventRouter.Publish(new UiScalingChangedEvent(originalScale, ScalingFactor));
        }
    }
}
