/*
 * An IHotSpotsProgressUpdater whose UpdateProgress ignores the percentage and does nothing.
 */
namespace nCrunch.Client.UI.HotSpots
{
    public class HotSpotsTestsWindowProgressUpdates : IHotSpotsProgressUpdater
    {
        public void UpdateProgress(int percentage)
        {
        }
    }
}
