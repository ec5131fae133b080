/*
 * Stores per-solution user settings in a binary file derived from the solution path, loading them
 * when a solution opens and saving them when it closes. On load, the flat key/value pairs are
 * split by provider type name and handed to each IUserSettingsProvider that the service locator
 * returns. On save, each provider's settings are gathered under keys prefixed with its type name.
 * Saving happens only if an EngineEnabledEvent arrived while the solution was open; the close
 * handler then resets that flag and the solution path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using nCrunch.Common.EventPiping;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model.ModelEvents;

namespace nCrunch.Client.UserSettings
{
    public class UserSettingsManager
    {
        /// <summary>
        /// This is written as the first Int32 of the file, and a file holding any other value is
        /// skipped on load, so providers receive nothing.
        /// </summary>
        private const int SERIALISATION_VERSION = 3;

        private FilePath solution;
        private bool validSolution;

        public UserSettingsManager()
        {
            EventRouter.SubscribeTo<DteSolutionOpenedEvent>(OnSolutionOpened);
            EventRouter.SubscribeTo<DteSolutionClosedEvent>(OnSolutionClosed);
            EventRouter.SubscribeTo<EngineEnabledEvent>(OnEngineEnabled);
        }

        private void OnEngineEnabled(EngineEnabledEvent e)
        {
            validSolution = true;
        }

        private void OnSolutionOpened(DteSolutionOpenedEvent e)
        {
            solution = e.SolutionFilePath;
            LoadSettings(GetSettingsFilePath());
        }

        private void OnSolutionClosed(DteSolutionClosedEvent e)
        {
            // The path is computed before solution is cleared below, because GetSettingsFilePath
            // reads that field.
            if (validSolution)
                SaveSettings(GetSettingsFilePath());

            solution = null;
            validSolution = false;
        }

        private void LoadSettings(FilePath settingsFile)
        {
            if (!settingsFile.Exists())
                return;

            var settings = new Dictionary<string, string>();

            using (var fileStream = new FileStream(settingsFile.AbsolutePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var binaryReader = new BinaryReader(fileStream, Encoding.Unicode))
            {
                if (binaryReader.ReadInt32() != SERIALISATION_VERSION)
                    return;

                // The stored count drives the loop, and each entry is a key string followed by a
                // value string. A count of zero still applies an empty set to every provider.
                for (int i = binaryReader.ReadInt32(); i > 0; i--)
                {
                    string key = binaryReader.ReadString();
                    string value = binaryReader.ReadString();

                    // The indexer is used so that a repeated key keeps its last value.
                    settings[key] = value;
                }
            }

            ApplySettings(settings);
        }

        private void ApplySettings(IDictionary<string, string> settings)
        {
            foreach (var settingsListener in ServiceLocator.Instance.GetAllServicesImplementingInterface<IUserSettingsProvider>())
            {
                var userSettings = GetProviderSettings(settingsListener.GetType().Name, settings);
                settingsListener.SetUserSettings(userSettings);
            }
        }

        private IDictionary<string, string> GetProviderSettings(string providerName, IDictionary<string, string> allSettings)
        {
            var userSettings = new Dictionary<string, string>();
            foreach (var setting in allSettings)
            {
                // The provider name is the text before the first '.', so the key "Foo.Width" gives
                // provider "Foo" and setting "Width".
                int dot = setting.Key.IndexOf('.');

                if (setting.Key.Substring(0, dot) != providerName)
                    continue;

                var providerSettingName = setting.Key.Substring(dot + 1, setting.Key.Length - dot - 1);
                userSettings[providerSettingName] = setting.Value;
            }

            return userSettings;
        }

        private void SaveSettings(FilePath settingsFile)
        {
            var settings = CollectSettings();

            // FileMode.Create truncates any existing file, so it ends up holding only what the
            // current providers return.
            using (var fileStream = new FileStream(settingsFile.AbsolutePath, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (var binaryWriter = new BinaryWriter(fileStream, Encoding.Unicode))
            {
                binaryWriter.Write(SERIALISATION_VERSION);
                binaryWriter.Write(settings.Count);

                foreach (var setting in settings)
                {
                    binaryWriter.Write(setting.Key);
                    binaryWriter.Write(setting.Value);
                }
            }
        }

        private IDictionary<string, string> CollectSettings()
        {
            var settings = new Dictionary<string, string>();
            foreach (var settingsProvider in ServiceLocator.Instance.GetAllServicesImplementingInterface<IUserSettingsProvider>())
            {
                var providerSettings = settingsProvider.GetUserSettings();
                if (providerSettings != null)
                    foreach (var providerSetting in providerSettings)
                        settings.Add(settingsProvider.GetType().Name + n.ou(-839033142) + providerSetting.Key, providerSetting.Value);
            }
            return settings;
        }

        private FilePath GetSettingsFilePath()
        {
            // The settings file shares the solution's path and changes only the extension.
            return solution.ChangeExtension(n.ou(-839019360));
        }
    }
}
