/*
 * Runs the engine in whichever process hosts it: Initialise builds the service locator,
 * StartEventPump registers a thread factory and the shared event pump, and SetOwnerProcessId
 * watches the owning process so the engine can exit itself. The process exits only after both an
 * engine-disabled event and a closed hosting IPC connection have been seen, tracked by two flags.
 * Subclasses override the virtual members to change these steps.
 */
using System;
using System.Diagnostics;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.Serialization;
using nCrunch.Common.Threading;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.Settings;
using nCrunch.Core.TestManagement;
using nCrunch.Core.Threading;
using nCrunch.Client.UI;

namespace nCrunch.Client.EngineHosting
{
    public class HostedEngine : IHostedEngine
    {
        protected IEventPreserializer _eventPump;

        public virtual IDEDescriptor? IdeDescriptor { get; set; }

        public virtual bool IsHostedInSatelliteProcess { get; set; }

        public virtual void Initialise(IDEDescriptor? ideDescriptor, string engineInitialiserQualifiedTypeName, FilePath solutionFilePath, bool monitorExecution, bool readOnlyConfig, UIState uiState, FilePath[] assembliesResidentInIDE)
        {
            IdeDescriptor = ideDescriptor;

            // The type string is resolved through BinarySerializer and instantiated with its
            // parameterless constructor; a type not implementing ISupplementaryEngineInitialiser
            // fails the cast.
            var initialiser = (ISupplementaryEngineInitialiser) Activator.CreateInstance(BinarySerializer.ConvertTypeStringToType(engineInitialiserQualifiedTypeName));

            EngineServiceInitialiser.InitialiseServiceLocator(ideDescriptor, solutionFilePath, IsHostedInSatelliteProcess, readOnlyConfig, uiState, initialiser, assembliesResidentInIDE);

            // Must follow service locator initialisation, since the manager is resolved from it.
            ServiceLocator.Get<ITestFrameworkDescriptionManager>().EnsureDescriptionsAreLoaded();

            if (monitorExecution)
                ServiceLocator.Instance.AddInstance<EngineWorkCompletionMonitor>(new EngineWorkCompletionMonitor());

            EventRouter.SubscribeTo<SystemDisabledEvent>(systemDisabled);
            ServiceLocator.Get<ICpuCoreAffinitiser>().SetProcessCoreAffinity(Process.GetCurrentProcess(), AffinityTarget.Engine);
        }

        protected void systemDisabled(SystemDisabledEvent e)
        {
            // Publishes EngineDisabledEvent from a new thread named HostedEngineDisabler, not the
            // thread delivering SystemDisabledEvent.
            ServiceLocator.Get<IThreadFactory>().CreateThread(() => EventRouter.Publish(new EngineDisabledEvent()), "HostedEngineDisabler");
        }

        public virtual void EnableEngine()
        {
            EventRouter.Publish(new EngineEnabledEvent(Process.GetCurrentProcess().Id));
        }

        public virtual void SetOwnerProcessId(int ownerProcessId)
        {
            // The field keeps the watcher referenced; selfTerminate is its callback.
            _processWatcher = new ProcessWatcher(ownerProcessId, selfTerminate);
        }

        private void selfTerminate()
        {
            EventRouter.Publish(new SystemDisabledEvent());
            EventRouter.Publish(new ShuttingDownEvent());

            // Exit is queued as a core action only once the dispatcher queue is empty, so both
            // events above are dispatched before the process ends with code 0.
            ServiceLocator.Get<ICoreMessageDispatcher>().BlockUntilQueueIsEmpty();

            QueuedActionHandler.QueueCoreAction(() =>
            {
                Logger.LogLine(LogVerbosity.Quiet, "Engine process is self-terminating");
                Environment.Exit(0);
            });
        }

        public virtual void StartEventPump(string ipcName)
        {
            // Registered before the pump is created; systemDisabled also resolves IThreadFactory.
            ServiceLocator.Instance.AddType<IThreadFactory, ThreadFactory>();

            _eventPump = CreateEventPump(ipcName);

            ServiceLocator.Instance.AddInstance<IEventPreserializer>(_eventPump);

            EventRouter.SubscribeTo<HostingIpcConnectionClosedEvent>(hostingIpcConnectionClosed);
            EventRouter.SubscribeTo<EngineDisabledEvent>(engineDisabled);
        }

        protected virtual IEventPreserializer CreateEventPump(string ipcName)
        {
            // The true argument marks this as the engine-side pump; the Rider flag is set only
            // when a descriptor exists and names RIDER.
            return new SharedEventPump(ipcName, true, IdeDescriptor.HasValue && IdeDescriptor.Value.IdeVersion == IDEVersion.RIDER);
        }

        private bool _hostingIpcConnectionIsClosed;
        private bool _engineIsDisabled;
        private ProcessWatcher _processWatcher;

        private void engineDisabled(EngineDisabledEvent e)
        {
            _engineIsDisabled = true;

            if (_hostingIpcConnectionIsClosed)
                Shutdown();
        }

        private void hostingIpcConnectionClosed(HostingIpcConnectionClosedEvent e)
        {
            _hostingIpcConnectionIsClosed = true;

            if (_engineIsDisabled)
                Shutdown();

            // Via systemDisabled this leads to EngineDisabledEvent, whose handler sees the closed
            // connection and shuts down, so a closed connection alone ends the process once
            // Initialise has subscribed.
            EventRouter.Publish(new SystemDisabledEvent());
        }

        protected virtual void Shutdown()
        {
            _eventPump.Dispose();

            QueuedActionHandler.QueueCoreAction(() =>
            {
                Logger.LogLine(LogVerbosity.Quiet, "Engine process is shutting down");
                Environment.Exit(0);
            });
        }
    }
}
