/*
 * Asks for the storage inspector rows of one grid address to be rebuilt.
 */
using System;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
	public class RdiStorageInspectionRefreshRequestedEvent : SharedEvent
	{
		public RdiStorageInspectionRefreshRequestedEvent(GridAddress gridAddress)
		{
			// A null address is rejected at construction because both Key and the summary read it.
			if(gridAddress == null)
				throw new ArgumentNullException();

			GridAddress = gridAddress;
		}

		public GridAddress GridAddress { get; private set; }

		public override object Key => GridAddress;

		protected override string GetEventSummary()
		{
			return GridAddress.ToString();
		}
	}
}
