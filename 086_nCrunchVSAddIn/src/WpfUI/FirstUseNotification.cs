using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.VSAddIn.WpfUI {

	/// <summary>
	/// Places a marker file beside the global configuration and announces the first use.
	/// </summary>
	public class FirstUseNotification
	{
		public static void Show()
		{
			// The marker file sits in the same directory as the default global configuration.
			FilePath file = ClientSettingsBlock.GetDefaultGlobalConfigFilePath().Directory.GetFile("VSAddin", false);

			// Only for Visual Studio versions numbered 16 and above.
			if ((int)ServiceLocator.Get<IVsPackageServiceProvider>().VisualStudioVersion >= 16)
			{
				// The marker is written before the event, so the notification is published once
				// per configuration directory.
				if (!file.Exists())
				{
					file.WriteContent(string.Empty, null, false);
					EventRouter.Publish(new FirstUseNotificationEvent());
				}
			}
		}
	}
}
