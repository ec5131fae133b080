/*
 * Produces at most one new-version notice per manager instance, limited further by a ten-day
 * window stored through VersionCheckDateStore. It fetches "version|publish date" from a server and
 * compares that version with the running one. When the server's version is higher, it asks the
 * user manager for the license issue date and adds an upgrade note if the license is more than a
 * year older than the release. A missing or malformed server reply yields null.
 */
using System;
using System.Text;
using nCrunch.Common;

namespace JalsaLix.Model.Client
{
    public class VersionCheckManager
    {
        private readonly IWebActionService _webActionService;
        private bool _versionRetrieved;
        private IUserManager _userManager;

        public VersionCheckManager(IWebActionService webActionService, IUserManager userManager)
        {
            _userManager = userManager;
            _webActionService = webActionService;
        }

        public string GetVersionCheckMessage(string productId, string versionId)
        {
            // Once a reply has been parsed, later calls on this instance return null without
            // contacting the server.
            if (_versionRetrieved)
                return null;

            // The window check also stores the next allowed date, so even a failed fetch below
            // blocks further checks for ten days.
            if (checkWithinNoNagPeriod(productId, versionId))
                return null;

            string latestVersionInfo = getLatestVersionFromServer("http://versions.example/versioncheck/getlatestversionwithdate", productId);
            if (string.IsNullOrEmpty(latestVersionInfo) || latestVersionInfo.IndexOf('|') < 0)
                return null;

            _versionRetrieved = true;

            var latestVersionId = (latestVersionInfo.Split('|'))[0];
            var publishDate = DateTime.Parse(latestVersionInfo.Split('|')[1]);
            var comparer = new VersionComparer();

            if (comparer.IsFirstVersionHigherThanSecond(latestVersionId, versionId))
            {
                var userLicenseCheck = _userManager.CheckCurrentLicense(false);
                // A license issued 14 months before the publish date falls before publish date
                // minus one year and gets the upgrade note. A null issue date always gets the
                // plain message.
                if (userLicenseCheck.LicenseIssueDate != null && userLicenseCheck.LicenseIssueDate < publishDate.AddYears(-1))
                    return "Version " + latestVersionId + " of NCrunch is now available! Note that your license will need an upgrade to use this version";
                return "Version " + latestVersionId + " of NCrunch is now available!";
            }
            return null;
        }

        private bool checkWithinNoNagPeriod(string productId, string versionId)
        {
            var storageSystem = new VersionCheckDateStore();
            var storedCheckDate = storageSystem.RetrieveVersionCheckDate(productId, versionId);
            // The stored value is the end of the window: if it is missing or already past, a new
            // ten-day window starts and the check proceeds.
            if (storedCheckDate == null || storedCheckDate < CurrentDate.UtcNow)
            {
                storageSystem.StoreVersionCheckDate(productId, versionId, CurrentDate.UtcNow.AddDays(10));
                return false;
            }
            return true;
        }

        private string getLatestVersionFromServer(string url, string productId)
        {
            string data = "productId=" + productId;
            string result = null;
            try
            {
                var returnData = _webActionService.HttpGet( url + "?" + data, 5000 );
                // Any network or decoding failure is swallowed, leaving the result null.
                result = Encoding.ASCII.GetString(returnData);
            }
            catch
            {
            }

            return result;
        }
    }
}
