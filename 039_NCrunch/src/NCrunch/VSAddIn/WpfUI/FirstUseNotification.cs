/*
 * Publishes a FirstUseNotificationEvent once, when the IDE version is at least InsaneMode and no
 * marker file exists beside the default global config. The empty marker is written before
 * publishing, so later calls skip the event.
 */
using nCrunch.Client;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.VSAddIn.WpfUI
{
    public class FirstUseNotification
    {
        public static void Show()
        {
            var notificationFilePath = ClientSettingsBlock.GetDefaultGlobalConfigFilePath().Directory.GetFile("firstusenotification", false);
            var ideVersion = ServiceLocator.Get<IPackageServiceProvider>().IdeVersion;
            if (ideVersion >= IdeVersion.InsaneMode && !notificationFilePath.Exists())
            {
                notificationFilePath.WriteContent("");
                EventRouter.Publish(new FirstUseNotificationEvent());
            }
        }
    }
}
