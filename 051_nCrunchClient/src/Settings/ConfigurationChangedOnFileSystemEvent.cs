/*
 * Shared event naming the block that sent it and any number of settings targets, both set once by
 * the constructor; it gives no summary text.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Core.Settings;

namespace nCrunch.Client.Settings
{
    public class ConfigurationChangedOnFileSystemEvent : SharedEvent
    {
        /// <summary>
        /// When called with no targets, params yields an empty array rather than null, and a
        /// caller's own array is stored as that same reference.
        /// </summary>
        public ConfigurationChangedOnFileSystemEvent(string sentByBlockId, params SettingsTarget[] settingsTargets)
        {
            SentByBlockId = sentByBlockId;
            SettingsTargets = settingsTargets;
        }

        public string SentByBlockId { get; private set; }

        public SettingsTarget[] SettingsTargets { get; private set; }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
