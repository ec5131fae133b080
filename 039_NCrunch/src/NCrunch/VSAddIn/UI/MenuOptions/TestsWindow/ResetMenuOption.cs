/*
 * Adds a tests window button that restarts the engine by queuing a call to the engine reset
 * coordinator as a core action.
 */
using System;

using nCrunch.Client.EngineHosting;
using nCrunch.Common;
using nCrunch.Core.Threading;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow {
	public class ResetMenuOption : TestsWindowMenuOption {
		protected override string GetOptionText() {
			return "Restart the NCrunch engine, resynchronise with VS and rebuild all projects (Reset)";
		}

		protected override int GetOptionImageIndex() {
			return 8;
		}

		protected override void OptionSelected(object sender, EventArgs e) {
			// The reset runs from the core action queue and not inside the click handler; the two
			// false flags are passed as they stand.
			QueuedActionHandler.QueueCoreAction(() => ServiceLocator.Get<IEngineResetCoordinator>().ResetEngine(), false, false);
		}
	}
}
