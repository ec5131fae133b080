/*
 * Receives row additions, moves between indexes and removals, and exposes a row comparer.
 */
namespace nCrunch.Client.UI.TreeGridControl
{
	public interface ITrackedTreeGridCollectionActivity
	{
		void AddNewRow(TreeGridRow row, int index);

		void UpdateRow(TreeGridRow row, int sourceIndex, int destIndex);

		/// <summary>
		/// Removal names the row by id rather than by row object, alongside its index.
		/// </summary>
		void RemoveRow(string rowId, int index);

		TreeGridRowComparer Comparer { get; }
	}
}
