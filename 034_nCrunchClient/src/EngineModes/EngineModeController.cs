/*
 * Holds the list of engine modes and the one currently selected, and keeps them in step with
 * solution snapshots and user settings through EventRouter events. When a snapshot is added, the
 * modes are loaded from its configuration, or the built-in defaults are used. SetModes then picks
 * an active mode and publishes EngineModeSwitchedInUIEvent. The handler for that event resolves
 * the name and sets CurrentMode. A mode name from user settings that arrives before a live
 * configuration is kept and replayed when the next snapshot is added.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Model.Notifier;
using nCrunch.Client.Model.TestSelectorExpressions.Nodes;
using nCrunch.Client.UserSettings;
using nCrunch.Common;
using nCrunch.Core;

namespace nCrunch.Client.EngineModes
{
    public class EngineModeController : IEngineModeController, IUserSettingsProvider
    {
        /// <summary>
        /// Saved mode name from user settings, kept while no live configuration exists. It is
        /// replayed on every later snapshot and never cleared here.
        /// </summary>
        private string _engineModeSpecifiedByUser;
        /// <summary>
        /// True from a snapshot being added until the solution closes. It decides whether user
        /// settings apply at once and whether modes may be written back to the snapshot
        /// configuration.
        /// </summary>
        private bool _isLiveConfigurationContext;
        private List<EngineMode> _engineModes = new List<EngineMode>();

        public EngineModeController()
        {
            EventRouter.SubscribeTo<EngineModeSwitchedInUIEvent>(onEngineModeSwitchedInUi);
            EventRouter.SubscribeTo<SnapshotAddedEvent>(onNewSnapshot);
            EventRouter.SubscribeTo<DteSolutionClosedEvent>(onSolutionClosed);
        }

        public void SetDefaultEngineModes()
        {
            SetModes(createDefaultEngineModes(), false, false);
        }

        private static EngineMode[] createDefaultEngineModes()
        {
            return new[]
            {
                new EngineMode("Never"),
                new EngineMode("All Tests")
                {
                    AutoExecutionFilter = new False()
                },
                new EngineMode("Continuous")
                {
                    AutoExecutionFilter = new IsImpacted()
                },
                new EngineMode("Pinned Tests")
                {
                    AutoExecutionFilter = new IsPinned(),
                    PinNewTests = true
                },
            };
        }

        private void onNewSnapshot(SnapshotAddedEvent e)
        {
            // The list is cleared and the current mode nulled first, so SetModes finds no old name
            // and falls back to the first mode, which is "Never" for the defaults.
            _isLiveConfigurationContext = true;
            _engineModes.Clear();
            setCurrentMode(null);
            EngineMode[] newModes;
            // A null or empty mode array in the configuration falls back to the four defaults.
            if (e.Snapshot.Config.EngineModes == null || e.Snapshot.Config.EngineModes.Length == 0)
            {
                newModes = createDefaultEngineModes();
            }
            else
            {
                newModes = e.Snapshot.Config.EngineModes.Select(EngineMode.Decode).ToArray();
            }

            SetModes(newModes, true, false);
            // The user's saved choice is published after the default pick, so it overrides the
            // first mode. An unknown name is ignored.
            if (_engineModeSpecifiedByUser != null)
            {
                EventRouter.Publish(new EngineModeSwitchedInUIEvent(_engineModeSpecifiedByUser, adjustPipeline:true));
            }
        }

        private void selectEngineModeByName(string modeName, bool notifyUser, bool adjustPipeline)
        {
            // SingleOrDefault throws if two modes share a name. An unknown name returns silently
            // and leaves CurrentMode as it was.
            var engineMode = EngineModes.SingleOrDefault(eng => eng.Name == modeName);
            if (engineMode == null)
                return;

            setCurrentMode(engineMode);
            if(notifyUser)
                EventRouter.Publish(new StandardNotificationEvent("nCrunch testing mode changed to " +  modeName, isUserInitiated: false));
            EventRouter.Publish(new EngineModeSwitchCompletedEvent(CurrentMode, adjustPipeline));
        }

        public EngineMode[] EngineModes
        {
            get { return _engineModes.ToArray(); }
        }

        public EngineMode CurrentMode { get; private set; }

        private void setCurrentMode(EngineMode mode)
        {
            CurrentMode = mode;
        }

        public void SetModes(IEnumerable<EngineMode> modes, bool adjustPipeline, bool assignEngineModesToConfiguration)
        {
            // The old name is captured before the list is replaced, so a same-named mode in the
            // new list stays active. For example, "Continuous" stays selected if the new list
            // contains "Continuous"; otherwise the first mode is chosen.
            var oldModeName = CurrentMode == null ? null : CurrentMode.Name;
            _engineModes = modes.ToList();

            var newActiveMode = _engineModes.FirstOrDefault();
            foreach (var mode in _engineModes)
            {
                if (mode.Name == oldModeName)
                {
                    newActiveMode = mode;
                    break;
                }
            }

            // Only an empty mode list reaches this branch, leaving no current mode.
            if (newActiveMode == null)
            {
                setCurrentMode(null);
            }
            else
            {
                EventRouter.Publish(new EngineModeSwitchedInUIEvent(newActiveMode.Name, adjustPipeline: adjustPipeline));                
            }

            saveCurrentModesAndPublishEvent(assignEngineModesToConfiguration, adjustPipeline);
        }

        private void saveCurrentModesAndPublishEvent(bool assignEngineModesToConfiguration, bool adjustPipeline)
        {
            if (_isLiveConfigurationContext)
            {
                // Encoded modes are written back only when live and requested.
                // SetDefaultEngineModes and onNewSnapshot pass false.
                if (assignEngineModesToConfiguration)
                    ServiceLocator.Get<ISnapshot>().Config.EngineModes = _engineModes.Select(mode => mode.Encode()).ToArray();
            }

            EventRouter.Publish(new EngineModesChangedEvent(_engineModes.ToArray(), CurrentMode, adjustPipeline));
        }

        public IDictionary<string, string> GetUserSettings()
        {
            return new Dictionary<string, string>
            {
                {"SelectedEngineMode", CurrentMode.Name},
            };
        }

        public void SetUserSettings(IDictionary<string, string> allSettings)
        {
            var userSpecifiedEngineModeName = allSettings.TryGet("SelectedEngineMode");
            if (userSpecifiedEngineModeName != null)
            {
                // With a live configuration the switch happens now. Otherwise the name waits for
                // the next snapshot.
                if (_isLiveConfigurationContext)
                {
                    EventRouter.Publish(new EngineModeSwitchedInUIEvent(userSpecifiedEngineModeName, adjustPipeline:true));
                }
                else
                {
                    _engineModeSpecifiedByUser = userSpecifiedEngineModeName;
                }
            }
        }

        public bool IsDefaultEngineModeSelected()
        {
            var defaultEngineModes = createDefaultEngineModes();
            // Matches by name only, so a custom mode named like a default also counts as default.
            // This also needs CurrentMode to be set.
            return defaultEngineModes.Any(e => e.Name == CurrentMode.Name);
        }

        private void onEngineModeSwitchedInUi(EngineModeSwitchedInUIEvent e)
        {
            selectEngineModeByName(e.ModeName, e.NotifyUser, e.AdjustPipeline);
        }

        private void onSolutionClosed(DteSolutionClosedEvent e)
        {
            // After a close, SetUserSettings stores names instead of applying them, and
            // configuration write-back stops until the next snapshot.
            _isLiveConfigurationContext = false;
        }
    }
}
