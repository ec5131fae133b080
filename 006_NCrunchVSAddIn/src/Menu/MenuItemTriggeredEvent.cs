/*
 * Carries a command GUID and numeric id; AddInMenu finds and invokes the matching registered
 * command on receipt.
 */
using System;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.Menu
{
	public class MenuItemTriggeredEvent : RiderSharedEvent
	{
		public Guid Guid { get; }
		public int Id { get; }

		public MenuItemTriggeredEvent(Guid guid, int id)
		{
			Id = id;
			Guid = guid;
		}

		protected override string GetEventSummary()
		{
			return null;
		}
	}
}
