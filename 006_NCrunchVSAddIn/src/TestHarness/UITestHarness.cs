/*
 * Switches the add-in into a test configuration by writing global settings through
 * IClientSettingsBlock, then logs that test mode is on.
 */
using nCrunch.Client;
using nCrunch.Client.Settings;
using nCrunch.Client.TestHarness;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Core.Configuration;
using nCrunch.Core.Grid;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.TestHarness
{
    public class UITestHarness
    {
        public static void EnableTestMode()
        {
            var testModeGridAddress = TestModeDetector.TestModeGridAddress;

            // Only when a test-mode grid address is present is the processing thread count set to
            // 0 and the grid server list replaced by a single reference built from that address
            // and 41141.
            if (!testModeGridAddress.IsEmptyOrNull())
            {
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(
                    new TargetedSetting(ServiceLocator.Get<CoreSettings>().MaxNumberOfProcessingThreads, new GlobalSettingsTarget()),
                    0);

                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(
                    new TargetedSetting(ServiceLocator.Get<ClientSettings>().GridServerReferencesForComputer, new GlobalSettingsTarget()),
                    new GridServerReference[]
                    {
                        new GridServerReference(new GridAddress(testModeGridAddress, 41141), null), 
                    });
            }

            // Log verbosity is raised in every case, whether or not a grid address was found.
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(
                new TargetedSetting(ServiceLocator.Get<CoreSettings>().LogVerbosity, new GlobalSettingsTarget()),
                LogVerbosity.AllExcludingTracing);

            Logger.LogLine("NCRUNCH TEST MODE ENABLED");
        }
    }
}
