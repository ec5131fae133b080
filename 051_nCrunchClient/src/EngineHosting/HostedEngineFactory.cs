/*
 * Chooses where the engine runs from the client's EngineHostingStrategy setting: HostInsideIDE
 * gives an in-process HostedEngine in a plain handle, while any other strategy loads HostedEngine
 * into a separate local process via the external process manager. The remote engine is then given
 * this process's id and the satellite flag, and both sides open a SharedEventPump on one shared
 * name.
 */
using System.Diagnostics;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.Settings;

namespace nCrunch.Client.EngineHosting
{
    public class HostedEngineFactory : IHostedEngineFactory
    {
        public HostedEngineHandle CreateHostedEngine(IDEVersion ideVersion)
        {
            var hostingStrategy = SettingExtensions.Get(ServiceLocator.Get<ClientSettings>().EngineHostingStrategy);

            if (hostingStrategy == EngineHostingStrategy.HostInsideIDE)
                return new HostedEngineHandle(new HostedEngine());

            return createSatelliteEngine(hostingStrategy, ideVersion);
        }

        private HostedEngineHandle createSatelliteEngine(EngineHostingStrategy hostingStrategy, IDEVersion ideVersion)
        {
            var processLoadParameters = new ProcessLoadParameters(typeof(HostedEngine))
               .WithAppDomainBaseDirectory(ServiceLocator.Get<IWorkingDirectory>().Value)
               .WithProcessLoader(new DefaultProcessLoader())
               .WithProcessPoolType(ProcessPoolType.None)
               .WithEnvironmentVariable("NCRUNCHENGINE", "1")
               .WithStringCachingAllowed(true)
               .WithNoMonitoringOfOwningProcess()
               .WithPriority(ProcessPriorityClass.BelowNormal)
               .WithExeHostTitle("Engine")
               .WithFrameworkVersion(FrameworkVersionResolver.GetDefaultFrameworkVersionForIDE(ideVersion))
               .WithProcessorArchitecture(hostingStrategy == EngineHostingStrategy.x86SatelliteProcess ? EffectiveProcessorArchitecture.x86 : EffectiveProcessorArchitecture.x64);

            var externalProcess = ServiceLocator.Get<IExternalProcessManager>()
               .LoadExternalProcess(processLoadParameters, GridClientId.Local);

            // Calls on this IPC target run in the satellite process.
            var engine = (IHostedEngine) externalProcess.IpcTarget;
            
            engine.SetOwnerProcessId(Process.GetCurrentProcess().Id);
            engine.IsHostedInSatelliteProcess = true;

            // For external id 7 the name is 7_eventPump; the local pump is created (not
            // engine-side, not Rider) before the remote engine is told to start its end.
            var eventPumpName = externalProcess.ExternalProcessId + "_eventPump";
            var eventPump = new SharedEventPump(eventPumpName, false, false);
            engine.StartEventPump(eventPumpName);

            Logger.LogLine("Engine has been initialised in remote process with PID: " + externalProcess.PhysicalProcessId);
            
            // The handle keeps the local pump and the process id alongside the engine.
            return new ExternallyHostedEngineHandle(engine, eventPump, externalProcess.IdentifiedProcess.Id);
        }
    }
}
