/*
 * Declaration order gives Pinned 1, Prioritised 2 and Impacted 4, and each combined name their
 * sum, e.g. Pinned_Impacted is 5.
 */
namespace nCrunch.Client.UI.TestTree.TreeRows
{
	public enum SecondaryTestStatus
	{
		None,
		Pinned,
		Prioritised,
		Pinned_Prioritised,
		Impacted,
		Pinned_Impacted,
		Prioritised_Impacted,
		Pinned_Prioritised_Impacted
	}
}
