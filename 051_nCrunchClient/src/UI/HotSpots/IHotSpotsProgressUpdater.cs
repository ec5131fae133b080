/*
 * Receives progress as an integer percentage; the interface itself sets no range.
 */
namespace nCrunch.Client.UI.HotSpots
{
	public interface IHotSpotsProgressUpdater
	{
		void UpdateProgress(int percentage);
	}
}
