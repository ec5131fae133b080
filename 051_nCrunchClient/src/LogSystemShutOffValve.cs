using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core.Events;

namespace nCrunch.Client
{
    /// <summary>
    /// Stops all logging once the engine shuts down, so nothing more is written to log targets
    /// that are being torn down with it.
    /// </summary>
    public class LogSystemShutOffValve
    {
        public LogSystemShutOffValve()
        {
            EventRouter.SubscribeTo<ShuttingDownEvent>(e => Logger.StopLogging(), EventSubscriptionThread.Current);
        }
    }
}
