/*
 * Eleven members numbered 0 to 10 by declaration order, so reordering shifts each index.
 */
namespace nCrunch.Client.UI.HotSpots
{
	public enum HotSpotsTreeRowImageIndex
	{
		Box,
		Cog,
		TestCog,
		Folder,
		Document,
		RedX,
		GreenCheck,
		GreenClock,
		GreenQuestion,
		RedClock,
		RedQuestion,
	}
}
