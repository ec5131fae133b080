/*
 * Asks for one stored snapshot directory to be deleted on a grid address; keyed by that address so
 * subscribers can filter on it, and summarised as address/path.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Core.Grid;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
	public class RdiStorageDeleteRequestedEvent : SharedEvent
	{
		public RdiStorageDeleteRequestedEvent(GridAddress gridAddress, DirectoryPath storagePath)
		{
			GridAddress = gridAddress;
			StoragePath = storagePath;
		}

		public GridAddress GridAddress { get; }
		public DirectoryPath StoragePath { get; }
		public override object Key => GridAddress;

		protected override string GetEventSummary()
		{
			return GridAddress + "/" + StoragePath;
		}
	}
}
