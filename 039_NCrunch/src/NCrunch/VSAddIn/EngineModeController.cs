/*
 * Keeps the list of engine modes and the selected one. It loads the modes from the solution's
 * configuration when a solution opens, and uses four built-in modes if none are stored. Selection
 * changes travel as EngineModeSwitchedInUIEvent, which this class both publishes and handles. The
 * handler looks the mode up by name and announces EngineModeSwitchCompletedEvent. A mode name from
 * user settings that arrives before any solution is open is held and replayed once one opens.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.EngineModes;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Model.Notifier;
using nCrunch.Client.Model.TestSelectorExpressions.Nodes;
using nCrunch.Client.Synchronisation;
using nCrunch.Client.UserSettings;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Containers;
using nCrunch.Common;

namespace nCrunch.VSAddIn
{
    public class EngineModeController : IEngineModeController, IUserSettingsProvider
    {
        /// <summary>
        /// Mode name from user settings received while no solution was open. It is never cleared,
        /// so every later solution opening replays it.
        /// </summary>
        private string defaultEngineModeName;
        /// <summary>
        /// Decides whether SetUserSettings switches at once and whether modes may be written to the
        /// solution configuration.
        /// </summary>
        private bool solutionOpen;
        private EngineMode currentMode;
        private List<EngineMode> modes = new List<EngineMode>();

        public EngineModeController()
        {
            EventRouter.SubscribeTo<EngineModeSwitchedInUIEvent>(SetEngineModeFromUI);
            EventRouter.SubscribeTo<DteSolutionOpenedEvent>(BuildModesFromSolutionOpening);
            EventRouter.SubscribeTo<DteSolutionClosedEvent>(DonFetchBuildModesOnceSolutionClosed);
        }

        public void SetDefaultEngineModes()
        {
            SetModes(DefaultEngineModes(), false, false);
        }

        /// <summary>
        /// Builds new instances on each call, so the modes handed to SetModes are never the objects
        /// compared in IsDefaultEngineModeSelected.
        /// </summary>
        private EngineMode[] DefaultEngineModes()
        {
            return new[]
            {
                new EngineMode("Continuous Test"),
                new EngineMode("CI")
                {
                    AutoExecutionFilter = new False()
                },
                new EngineMode("Impacted First")
                {
                    AutoExecutionFilter = new IsImpacted(),
                    AlignOutOfDateTestStatusWithImpactStatus = true
                }, 
                new EngineMode("Pin Development Tests")
                {
                    AutoExecutionFilter = new IsPinned(),
                    PinNewTests = true
                }
            };
        }

        private void BuildModesFromSolutionOpening(DteSolutionOpenedEvent solutionOpenedEvent)
        {
            solutionOpen = true;
            // Clearing the current mode first leaves SetModes no previous name to keep, so the
            // first mode of the new list is selected.
            modes.Clear();
            SetCurrentMode(null);

            var configuredEngineModes = ServiceLocator.Get<ISolution>().Config.EngineModes;
            EngineMode[] resultingModes;
            // A missing or empty configured list falls back to the built-in modes; otherwise each
            // stored string is decoded into a mode, keeping its order.
            if (configuredEngineModes == null || configuredEngineModes.Length == 0)
            {
                resultingModes = DefaultEngineModes();
            }
            else
            {
                resultingModes = configuredEngineModes.Select(EngineMode.Decode).ToArray();
            }
            // Passing false means the loaded list is not written back to the configuration.
            SetModes(resultingModes, true, false);

            if (defaultEngineModeName != null) // If we selected an EngineMode before the solution was open, then we want to tell everyone about that
                EventRouter.Publish(new EngineModeSwitchedInUIEvent(defaultEngineModeName, false, true));
        }

        private void SetEngineModeFromUI(string modeName, bool notifyUser, bool adjustPipeline)
        {
            // SingleOrDefault throws if two modes share this name; an unknown name returns with no
            // change and no event.
            var newSelectedMode = EngineModes.SingleOrDefault(y => y.Name == modeName);
            if (newSelectedMode == null)
                return;

            SetCurrentMode(newSelectedMode);

            if (notifyUser)
                EventRouter.Publish(new StandardNotificationEvent("Switching to " + modeName));
            EventRouter.Publish(new EngineModeSwitchCompletedEvent(CurrentMode, adjustPipeline));
        }

        public EngineMode[] EngineModes
        {
            // Returns a copy, so callers changing the array leave the stored list alone.
            get { return modes.ToArray(); }
        }

        public EngineMode CurrentMode
        {
            get { return currentMode; }
        }

        private void SetCurrentMode(EngineMode mode)
        {
            currentMode = mode;
        }

        /// <summary>
        /// The selection follows the previous mode by name, else the first mode. Example: with CI
        /// selected, a new list [Continuous Test, CI] keeps CI; if the previous mode is not in the
        /// list, Continuous Test is chosen; an empty list clears the selection and publishes no
        /// switch event.
        /// </summary>
        public void SetModes(IEnumerable<EngineMode> modes, bool adjustPipeline, bool assignEngineModesToConfiguration)
        {
            var previouslySelectedModeName = CurrentMode == null ? null : CurrentMode.Name;
            this.modes = modes.ToList();
            var newSelectedMode = this.modes.FirstOrDefault();

            foreach (var existingMode in this.modes)
            {
                if (existingMode.Name == previouslySelectedModeName)
                {
                    newSelectedMode = existingMode;
                    break;
                }
            }
            if (newSelectedMode == null)
                SetCurrentMode(null);
            else
                EventRouter.Publish(new EngineModeSwitchedInUIEvent(newSelectedMode.Name, false, adjustPipeline));

            // Runs after the switch event is published, so EngineModesChangedEvent carries
            // whatever CurrentMode holds at that point.
            PushEngineModesToConfiguration(assignEngineModesToConfiguration, adjustPipeline);
        }

        private void PushEngineModesToConfiguration(bool assignEngineModesToConfiguration, bool adjustPipeline)
        {
            // Writing to the configuration needs both an open solution and the caller's request;
            // the change event is published either way.
            if (solutionOpen && assignEngineModesToConfiguration)
            {
                var config = ServiceLocator.Get<ISolution>().Config;
                config.EngineModes = modes.Select(m => m.Encode()).ToArray();
            }

            EventRouter.Publish(new EngineModesChangedEvent(modes.ToArray(), CurrentMode, adjustPipeline));
        }

        public IDictionary<string, string> GetUserSettings()
        {
            var settings = new Dictionary<string, string>();
            // CurrentMode is null whenever the mode list is empty, and no mode is saved then.
            if (CurrentMode != null)
                settings.Add("Current Mode", CurrentMode.Name);
            return settings;
        }

        public void SetUserSettings(IDictionary<string, string> allSettings)
        {
            var modeName = allSettings.TryGet("Current Mode");
            if (modeName != null)
            {
                // With a solution open the switch happens now; otherwise the name waits for
                // BuildModesFromSolutionOpening.
                if (solutionOpen)
					EventRouter.Publish(new EngineModeSwitchedInUIEvent(modeName, false, true));
                else
                    defaultEngineModeName = modeName;
            }
        }

        public bool IsDefaultEngineModeSelected()
        {
            // No selected mode counts as default. Only names are compared, so a custom mode named
            // like a built-in mode counts as default.
            return CurrentMode == null || DefaultEngineModes().Any(y => y.Name == CurrentMode.Name);
        }

        private void SetEngineModeFromUI(EngineModeSwitchedInUIEvent msg)
        {
            SetEngineModeFromUI(msg.ModeName, msg.NotifyUser, msg.AdjustPipeline);
        }

        /// <summary>
        /// Only clears the flag; the mode list and current mode stay as they were.
        /// </summary>
        private void DonFetchBuildModesOnceSolutionClosed(DteSolutionClosedEvent _)
        {
            solutionOpen = false;
        }
    }
}
