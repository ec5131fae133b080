/*
 * Works out where the client keeps runtime data inspection files. An override set on the instance
 * wins. Otherwise the client setting is resolved against the solution's directory. Failing that, a
 * fixed subdirectory of the snapshot's cache storage directory is used.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core.GlobalErrorHandling;
using nCrunch.Core.Settings;
using nCrunch.Core.Storage.Files;
using nCrunch.TestRuntime.RuntimeDataInspection;

namespace nCrunch.Core.RuntimeDataInspection
{
    public class RdiClientRootStorageDirectory
    {
        DirectoryPath overriddenValue;
        public RdiClientRootStorageDirectory(DirectoryPath overriddenValue = null)
        {
            OverriddenValue = overriddenValue;
        }

        public DirectoryPath GetStorageDirectory()
        {
            // The override skips the service lookups, so these services are only needed when no
            // override is set.
            if (OverriddenValue != null)
                return OverriddenValue;

            var snapshot        = ServiceLocator.Get<ISnapshot>();
            var settingBehavior = ServiceLocator.Get<CoreSettings>().ClientRdiStorageDirectory.Get();

            // This unbraced if covers the whole try/catch, so a null setting skips straight to the
            // cache-based default.
            if (settingBehavior != null)
            try
            {
                return DirectoryPath.FromAbsoluteOrRelativePath(settingBehavior, snapshot.SolutionFilePath.Directory);
            }
            catch
            {
                // An unparseable setting is reported and then ignored, and control falls through
                // to the cache-based default instead of failing.
                GlobalErrorManager.TryAddError("Invalid RDI storage directory", "The directory path supplied for the client RDI storage directory setting, '" + settingBehavior + "' could not be understood and will be ignored.");
            }

            var storageDirectory = snapshot.CacheStorageDirectoryPath;
            // Null is returned when the snapshot has no cache storage directory, so callers must
            // handle a null result.
            if (storageDirectory == null)
                return null;

            return storageDirectory.GetDirectory(RdiConstants.TemporaryRdiFileDirectoryName);
        }

        public DirectoryPath OverriddenValue
        {
            get { return overriddenValue; }
            set { overriddenValue = value; }
        }
    }
}
