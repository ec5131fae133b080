/*
 * Selecting the option sets to false, inside a queued engine action, every setting in the client
 * settings block's recursive list except HideProjectDesignTimeIssues, and then sets
 * ForceRetestOnSettingsChange to false as well.
 */
using nCrunch.Client;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Settings;
using nCrunch.Common;
using System;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
	public class ShowAllWarningsMenuOption : TestsWindowMenuOption
	{
        protected override String GetOptionText()
		{
			return "Show all warnings";
		}

		protected override int GetOptionImageIndex()
		{
			return 12;
		}

		protected override void OptionSelected(Object sender, EventArgs e)
		{
			EngineActionRequester.QueueCodeWithinEngine(() =>
			{
				var clientSettings = ServiceLocator.Get<ClientSettings>();

				foreach (var setting in ServiceLocator.Get<IClientSettingsBlock>().GetRecursiveSettings())
					if (setting != clientSettings.HideProjectDesignTimeIssues)
						setting.Set(false);
				clientSettings.ForceRetestOnSettingsChange.Set(false);
			});
		}
	}
}
