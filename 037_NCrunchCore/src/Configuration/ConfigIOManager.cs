/*
 * Reads and writes a ConfigContainer's XML file with the thread culture switched to invariant, and
 * restores the culture afterwards even on failure. Saving creates the directory, overwrites the
 * file as UTF-8 and logs any error instead of throwing. Loading first copies a file from
 * GetLegacyConfigFilePath when the normal file is absent, returns without change when no file
 * exists, and turns any read or parse error into a UserException naming the path.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.Core.Configuration
{
    public class ConfigIOManager : IConfigIOManager
    {
        /// <summary>
        /// The previous culture is restored in the finally, so the switch never leaks to the
        /// caller's thread.
        /// </summary>
        private void doWithInvariantCulture(Action action)
        {
            // Ensures that we always save config files in a consistent manner

            CultureInfo savedCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            try
            {
                action();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = savedCulture;
            }
        }

        /// <summary>
        /// Errors are only logged, so a failed save during a property set does not reach the
        /// setter's caller.
        /// </summary>
        public void SaveCrunchConfig(ConfigContainer config)
        {
            doWithInvariantCulture(() =>
            {
                try
                {
                    config.ConfigFilePath.Directory.EnsureExists();
                    string configXml = config.WriteToXml();

                    using (StreamWriter writer = new StreamWriter(config.ConfigFilePath.AbsolutePath, false, Encoding.UTF8))
                    {
                        writer.Write(configXml);
                    }
                }
                catch (Exception ex)
                {
                    ServiceLocator.Get<IErrorHandler>().LogException(ex);
                }
            });
        }

        public void LoadCrunchConfig(ConfigContainer config)
        {
            doWithInvariantCulture(() =>
            {
                var legacyConfigPath = config.GetLegacyConfigFilePath();

                if (legacyConfigPath != null)
                {
                    tryToCopyLegacyFile(legacyConfigPath, config.ConfigFilePath);
                }

                try
                {
                    // This return leaves only the lambda; with no file, the container keeps its
                    // current values.
                    if (!config.ConfigFilePath.Exists()) return;

                    string configXml = config.ConfigFilePath.ReadContentAsString(Encoding.UTF8);

                    // Just in case it's deleted between Exists query and composing the xml string above
                    config.ConfigFilePath.Directory.EnsureExists();

                    config.ReadFromXml(configXml);
                }
                catch (Exception ex)
                {
                    try { ServiceLocator.Get<IErrorHandler>().LogException(ex); }
                    catch { } // Could have failed if not initialized

                    // Every failure, including an unknown test selector, surfaces as this
                    // exception after logging is attempted.
                    throw new UserException(string.Format("Error while reading from configuration file '{0}', is the file corrupt or in use?", config.ConfigFilePath));
                }
            });
        }

        /// <summary>
        /// Copies only when the target is missing and the source exists, and never overwrites. Copy
        /// errors are logged and loading continues.
        /// </summary>
        private void tryToCopyLegacyFile(FilePath legacyConfigFilePath, FilePath normalConfigFilePath)
        {
            try
            {
                if (!normalConfigFilePath.Exists() && legacyConfigFilePath.Exists())
                {
                    legacyConfigFilePath.CopyTo(normalConfigFilePath, false);
                }
            }
            catch (Exception ex)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(ex);
            }
        }
    }
}
