/*
 * Contract for recording busy and idle periods and reporting load as an integer percentage.
 */
namespace nCrunch.Common.EventPiping
{
    public interface IDispatcherLoadTracker
    {
        void TrackAsBusy();

        void TrackAsIdle();

        int GetLoadPercentage();
    }
}
