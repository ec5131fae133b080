/*
 * Shows a one-time first-use notification in Visual Studio 2012 or later, using a flag file next
 * to the global config file to remember that it has been shown.
 */
using nCrunch.Client;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Client.Settings;

namespace nCrunch.VSAddIn.WpfUI
{
    public class FirstUseNotification
    {
        public static void Show()
        {
            var flagFile = ClientSettingsBlock.GetDefaultGlobalConfigFilePath().Directory.GetFile("firstusenotification");
            // The flag file is written before the event is published, so any later call finds it
            // and does nothing, even if a handler fails. Older IDE versions never publish the
            // event and never create the file.
            if (ServiceLocator.Get<IPackageServiceProvider>().IdeVersion.CompareTo(IDEVersion.VS2012) >= 0 && !flagFile.Exists())
            {
                flagFile.WriteContent(string.Empty);

                EventRouter.Publish(new FirstUseNotificationEvent());
            }
        }
    }
}
