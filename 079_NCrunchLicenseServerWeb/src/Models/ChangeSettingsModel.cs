/*
 * Holds the outcome of a password change and of a settings change, each as a message and a style,
 * plus the user-name setting. All of it is fixed at construction because the setters are private.
 */
namespace NCrunch.LicenseServer.Web.Models
{
    /// <summary>
    /// Model of the "Settings" view: the outcome messages of the last change and the current setting.
    /// </summary>
    public class ChangeSettingsModel
    {
        public ChangeSettingsModel(string changePasswordMessage, string changePasswordStyle, string changeSettingsMessage, string changeSettingsStyle, bool useLoginNameForServerUserName)
        {
            // The password message and style are kept together as one ChangePasswordResult.
            ChangePasswordResult = new ChangePasswordResult(changePasswordMessage, changePasswordStyle);
            ChangeSettingsMessage = changeSettingsMessage;
            ChangeSettingsStyle = changeSettingsStyle;
            UseLoginNameForServerUserName = useLoginNameForServerUserName;
        }

        public ChangePasswordResult ChangePasswordResult { get; private set; }
        public string ChangeSettingsMessage { get; private set; }
        public string ChangeSettingsStyle { get; private set; }
        public bool UseLoginNameForServerUserName { get; private set; }
    }
}
