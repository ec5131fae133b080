using nCrunch.Client;
using nCrunch.Client.Settings;
using nCrunch.Client.TestHarness;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Core.Configuration;
using nCrunch.Core.Grid;
using nCrunch.Core.Settings;

// This is used to simplify UI testing by reducing the
// amount of variablility the integration will exhibit.
// It disables resource restraint and sets it to run in
// a single-machine grid with a specific port

namespace nCrunch.VSAddIn.TestHarness
{
    /// <summary>
    /// The grid address, thread limit and log level are written as global settings.
    /// </summary>
    public class UITestHarness
    {
        public static void EnableTestMode()
        {
            var testModeGridAddress = TestModeDetector.TestModeGridAddress;
            // Only with a grid address are local processing threads set to zero and the single
            // grid server used on port 41141; the log level is always lowered.
            if (!testModeGridAddress.IsEmptyOrNull())
            {
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(
                    new TargetedSetting(ServiceLocator.Get<CoreSettings>().MaxNumberOfProcessingThreads, new GlobalSettingsTarget()), 0);

                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(
                    new TargetedSetting(ServiceLocator.Get<ClientSettings>().GridServerReferencesForComputer, new GlobalSettingsTarget()),
                    new GridServerReference[]
                    {
                        new GridServerReference(new GridAddress(testModeGridAddress, 41141), null)
                    });
            }

            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(
                new TargetedSetting(ServiceLocator.Get<CoreSettings>().LogVerbosity, new GlobalSettingsTarget()), LogVerbosity.Low);

            Logger.LogLine("UI Test Mode Enabled");
        }
    }
}
