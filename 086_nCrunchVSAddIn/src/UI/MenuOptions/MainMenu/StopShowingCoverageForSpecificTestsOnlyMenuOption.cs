/*
 * Main-menu entry that clears the coverage filter by publishing a filter change with no tests. It
 * also listens for coverage filter changes, so it is enabled only while at least one test is being
 * targeted. Selecting it therefore leads to it disabling itself once its own event comes back.
 */
using System;
using System.ComponentModel.Design;
using System.Linq;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Threading;
using NCrunch.VSAddIn;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class StopShowingCoverageForSpecificTestsOnlyMenuOption : IMainMenuOption
	{
		private CommandID _commandID;

		public void OnOptionSelected(object sender, EventArgs e)
		{
			EventRouter.Publish(new CoverageFilterChangedEvent(null));
		}

		public void OnMainMenuCreated()
		{
			EventRouter.SubscribeTo<CoverageFilterChangedEvent>(HandleCoverageFilterChanged, EventSubscriptionThread.CallingThread);
		}

		private void HandleCoverageFilterChanged(CoverageFilterChangedEvent e)
		{
			// A null or empty TestsToTarget both give false. One or more targeted tests give true.
			var anyTestsAreIncluded = e.TestsToTarget?.Any() ?? false;

			// The handler runs on whichever thread published the event, so the enabled change is
			// queued onto the UI thread.
			QueuedActionHandler.QueueUIAction(() => _commandID.SetIsEnabled(anyTestsAreIncluded), false);
		}

		public int GetMainMenuId
		{
			get { return 373; }
		}

		public CommandID CommandID
		{
            get { return _commandID;  }
			set { _commandID = value; }
		}

		public bool IsVisibleByDefault { get { return true; } }
		public bool IsEnabledByDefault { get { return false; } }
	}
}
