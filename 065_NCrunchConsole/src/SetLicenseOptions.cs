/*
 * Holds the license settings for one of two modes, an entered name and key or a license server
 * URL, and can be built only through the two factory methods because the constructor is private.
 */
namespace NCrunch.Console
{
    public class SetLicenseOptions
    {
        public static SetLicenseOptions CreateForEnteredKey(string licenseName, string licenseKey, bool isElevated)
        {
            return new SetLicenseOptions
            {
                LicenseName = licenseName, 
                LicenseKey = licenseKey, 
                IsElevated = isElevated,
                IsUsingLicenseServer = false
            };
        }

        public static SetLicenseOptions CreateForLicenseServer(string serverUrl, bool isElevated)
        {
            return new SetLicenseOptions
            {
                ServerUrl = serverUrl,
                IsElevated = isElevated,
                IsUsingLicenseServer = true
            };
        }

        private SetLicenseOptions()
        {
        }

        public string LicenseName { get; private set; }

        public string LicenseKey { get; private set; }

        public string ServerUrl { get; private set; }

        public bool IsElevated { get; private set; }

        public bool IsUsingLicenseServer { get; private set; }

        /// <summary>
        /// Checks only the value the chosen mode needs: ServerUrl in server mode, LicenseName
        /// otherwise. For example, CreateForEnteredKey(null, "k", false) reports no data even
        /// though a key is present.
        /// </summary>
        public bool NoDataAvailable
        {
            get
            {
                if (IsUsingLicenseServer)
                    return ServerUrl == null;
                return LicenseName == null;
            }
        }
    }
}
