/*
 * Serves the admin settings page and handles its password and server user name forms. Each POST
 * action changes the shared license database, saves it, then redirects to the settings page with a
 * numeric result code in the query string. Index turns that code into a message and a CSS style
 * class for the view, so the codes in the redirects and the cases in Index must stay in step.
 */
using System.Web.Mvc;
using NCrunch.LicenseServer.Web.Models;
using NCrunch.LicenseServer.Web.Tools;

namespace NCrunch.LicenseServer.Web.Controllers
{
    public class SettingsController : Controller
    {
        [HttpGet]
        [Secure]
        public ViewResult Index(int? changePasswordResult, int? changeSettingsResult)
        {
            var changePasswordMessage = string.Empty;
            var changePasswordStyle = string.Empty;
            var changeSettingsMessage = string.Empty;
            var changeSettingsStyle = string.Empty;

            // Codes 0, 1 and 2 come from ChangePassword's redirects; any other value leaves the
            // message and style empty.
            if (changePasswordResult != null && changePasswordResult.HasValue)
            {
                if (changePasswordResult == 0)
                {
                    changePasswordMessage = "The admin password has been changed";
                    changePasswordStyle = "successMessage";
                }
                if (changePasswordResult == 1)
                {
                    changePasswordMessage = "The existing password you entered was incorrect";
                    changePasswordStyle = "failureMessage";
                }
                if (changePasswordResult == 2)
                {
                    changePasswordMessage = "The new passwords you entered did not match";
                    changePasswordStyle = "failureMessage";                    
                }
            }

            // Any value, not just the 0 sent by ChangeSettings, shows the success message.
            if (changeSettingsResult != null)
            {
                changeSettingsMessage = "Changes have been applied";
                changeSettingsStyle = "successMessage";
            }

            var model = new ChangeSettingsModel(
                changePasswordMessage, 
                changePasswordStyle, 
                changeSettingsMessage, 
                changeSettingsStyle, 
                LicenseManager.Instance.LicenseDb.UseLoginNameForServerUserName);
            return View("Settings", model);
        }

        [HttpPost]
        [Secure]
        public RedirectResult ChangePassword(string oldPassword, string newPassword, string newPasswordConfirmed)
        {
            // The old password is checked first, so a wrong old password reports code 1 even when
            // the new entries also differ.
            if (!PasswordHash.ValidatePassword(oldPassword, LicenseManager.Instance.LicenseDb.AdminPasswordHash))
                return Redirect("/settings/?changePasswordResult=1");

            if (newPassword != newPasswordConfirmed)
                return Redirect("/settings/?changePasswordResult=2");

            // Only the hash is stored, and only after both checks pass, so a failed attempt leaves
            // the saved password unchanged.
            LicenseManager.Instance.LicenseDb.AdminPasswordHash = PasswordHash.CreateHash(newPassword);
            LicenseManager.Instance.LicenseDb.Save();

            return Redirect("/settings/?changePasswordResult=0");
        }

        [HttpPost]
        [Secure]
        public RedirectResult ChangeSettings(string useLoginNameForServerUserName)
        {
            // Only the exact string "1" turns the option on; null, empty or any other value turns
            // it off.
            LicenseManager.Instance.LicenseDb.UseLoginNameForServerUserName = (useLoginNameForServerUserName == "1");
            LicenseManager.Instance.LicenseDb.Save();

            return Redirect("/settings/?changeSettingsResult=0");
        }
    }
}
