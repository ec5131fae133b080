/*
 * Runs the engine lifecycle from routed events. On the first enable it creates and initialises the
 * hosted engine handle. On disable it disposes that handle if the handle needs reinitialisation.
 * When snapshot settings load, it starts an enable attempt if auto-enable is on. If the engine is
 * still enabled at that moment, the attempt is deferred through _reEnableOnDisabled until the next
 * EngineDisabledEvent. WaitForEngineToFinish blocks on an auto-reset event:
 * EngineWorkCompletedEvent signals it and SystemDisabledEvent clears it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Events;
using nCrunch.Core.Threading;
using nCrunch.Client.Settings;
using nCrunch.Client.TestHarness;
using nCrunch.Client.UI;
using nCrunch.Client.UI.EngineState;
using nCrunch.Core.Settings;

namespace nCrunch.Client.EngineHosting
{
    public class EngineHost
    {
        /// <summary>
        /// Auto-reset, so each Set releases one WaitOne and then returns to unsignalled. A single
        /// completion signal is therefore consumed by one waiter.
        /// </summary>
        private readonly AutoResetEvent _engineWorkCompleted = new(false);
        private readonly UIStateMonitor _uiStateMonitor = new();
        /// <summary>
        /// Set once systemEnabled has created and initialised the handle. Cleared when a handle
        /// that needs reinitialisation is disposed, so the next enable builds a new one.
        /// </summary>
        private bool _engineInitialised;
        /// <summary>
        /// Set when auto-enable is requested while the engine is still enabled. engineDisabled
        /// consumes it and publishes one enable attempt.
        /// </summary>
        private bool _reEnableOnDisabled;
        private bool _engineEnabled;
        private FilePath _solutionFilePath;

        public EngineHost()
        {
            EventRouter.SubscribeTo<SystemEnabledEvent>(systemEnabled);
            EventRouter.SubscribeTo<SystemDisabledEvent>(systemDisabled);
            EventRouter.SubscribeTo<EngineDisabledEvent>(engineDisabled);
            EventRouter.SubscribeTo<ClientSnapshotSettingsLoadedEvent>(snapshotSettingsLoaded);
            EventRouter.SubscribeTo<EngineWorkCompletedEvent>(engineWorkCompleted);
        }

        /// <summary>
        /// When the handle needs reinitialisation it is disposed and nulled, so the next
        /// SystemEnabledEvent creates a fresh handle instead of reusing this one.
        /// </summary>
        private void engineDisabled(EngineDisabledEvent e)
        {
            _engineEnabled = false;

            if (EngineHandle == null)
                return;

            if (EngineHandle.RequiresReinitialisationAfterDisabled)
            {
                _engineInitialised = false;
                EngineHandle.Dispose();
                EngineHandle = null;
            }

            if (_reEnableOnDisabled)
            {
                // Cleared before publishing, so the deferred re-enable fires only once.
                _reEnableOnDisabled = false;
                EventRouter.Publish(new SystemEnableAttemptedEvent());
            }
        }

        public UIStateMonitor UIStateMonitor => _uiStateMonitor;

        /// <summary>
        /// Reads true in test mode whatever the stored setting says. Writes go to the AutoEnable
        /// setting through a SnapshotSettingsTarget.
        /// </summary>
        private bool AutoEnable
        {
            get => ServiceLocator.Get<ClientSettings>().AutoEnable.Get() || TestModeDetector.IsInTestMode;
            set => ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().AutoEnable, new SnapshotSettingsTarget(false)), value);
        }

        private void snapshotSettingsLoaded(ClientSnapshotSettingsLoadedEvent e)
        {
            // Stored here so that a later systemEnabled passes it into Initialise.
            _solutionFilePath = e.SolutionFilePath;

            // If we autoload from a satellite process while the engine is enabled we'll have to disable
            // it and re-enable (because we're disabling at the end of this operation)
            // Otherwise we can just enable normally.
            if (AutoEnable)
            {
                if (_engineEnabled)
                {
                    _reEnableOnDisabled = true;
                    return;
                }
                EventRouter.Publish(new SystemEnableAttemptedEvent());
            }
        }

        private void systemDisabled(SystemDisabledEvent e)
        {
            // Only a user-forced disable turns auto-enable off. Any other disable leaves it on, so
            // the next snapshot load enables again.
            if (e.ForcedByUser)
                AutoEnable = false;

            // Need to reset the watiable event here to make sure it's consumed before we restart the event pump.
            // Otherwise, it can cause restart latency to hang for a second or so.
            _engineWorkCompleted.Reset();
        }

        private void systemEnabled(SystemEnabledEvent e)
        {
            AutoEnable = true;
            _engineEnabled = true;

            if (!_engineInitialised)
            {
                // The fallback descriptor only chooses the engine version for the factory.
                // Initialise still receives the original descriptor, which may be null.
                var ideDescriptor = e.EnableData.IdeDescriptor ?? new IDEDescriptor(getLatestVisualStudioVersion(), false);

                if (e.EnableData.AssembliesResidentInIDE != null)
                    Logger.LogLine("Initialising engine.  Assemblies resident in IDE: " + e.EnableData.AssembliesResidentInIDE.JoinAsStrings("\r\n"));

                EngineHandle = ServiceLocator.Get<IHostedEngineFactory>().CreateHostedEngine(ideDescriptor.IdeVersion);
                EngineHandle.Engine.Initialise(e.EnableData.IdeDescriptor, e.EnableData.EngineInitialiserQualifiedTypeName, _solutionFilePath, e.EnableData.MonitorExecution, e.EnableData.ReadOnlyConfig, _uiStateMonitor.GetUIState(), e.EnableData.AssembliesResidentInIDE);
                _engineInitialised = true;
            }

            // Published on every enable, including when an existing handle is reused.
            EventRouter.Publish(new EngineInitialisedEvent());
            // EngineHandle is non-null here: it was either created above or kept from an earlier
            // enable that did not dispose it.
            EngineHandle.Engine.EnableEngine();
        }

        private static IDEVersion getLatestVisualStudioVersion()
        {
            // Takes the last IDEVersion value below 100 in the order Enum.GetValues returns, which
            // is sorted by value. For values 1, 2, 3 and 150 it returns 3. The int[] cast needs
            // the enum's underlying type to be int.
            return (IDEVersion) ((int[]) Enum.GetValues(typeof (IDEVersion))).Last(x => x < 100);
        }

        public HostedEngineHandle EngineHandle { get; private set; }

        private void engineWorkCompleted(EngineWorkCompletedEvent e)
        {
            _engineWorkCompleted.Set();
        }

        /// <summary>
        /// Announces the wait, then blocks until the next completion signal. A timeout of 0, or an
        /// attached debugger, waits without limit. Otherwise it returns false if timeoutInMs passes
        /// first.
        /// </summary>
        public bool WaitForEngineToFinish(int timeoutInMs = 0)
        {
            EventRouter.Publish(new SystemIsWaitingForEngineWorkCompletedEvent(false));

            if (timeoutInMs == 0 || Debugger.IsAttached)
            {
                if (!_engineWorkCompleted.WaitOne())
                    return false;
            }
            else
            {
                if (!_engineWorkCompleted.WaitOne(timeoutInMs, false))
                    return false;
            }

            return true;
        }
    }
}
