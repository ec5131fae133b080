// Stand-in for Rider's part of the Rider plug-in: the Rider IDE and the plug-in's component in Rider's ReSharper host,
// which are JetBrains' code and not in this tree. It does what that part does with the backend, and no more: it
// registers the services the backend's bootstrap uses, starts the engine through RiderEngineBootstrap (which starts
// nCrunch.Rider.EngineHost and opens the solution there), tells the engine that the solution has loaded
// (RiderSolutionIsFullyLoaded, with the newest installed .NET SDK as build engine), opens a tool window when the engine
// asks for it or a line "open <tool window name>" comes in on standard input (as Rider's tool windows do: ask for the
// content, report it visible and sized, take in the window whose handle comes back: "toolwindow <name> <handle>"),
// and writes each Rider event it receives to standard output as a line "event <type> <summary>". "quit" on standard
// input shuts the engine down.
// Run it as a process named Rider64.exe (the script stubs/Rider/rider does), as the plug-in looks for Rider by that name.
using System;
using System.Diagnostics;
using nCrunch.Client;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Threading;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.Settings;
using nCrunch.Core.Threading;
using nCrunch.RiderIntegration;
using nCrunch.RiderIntegration.Events;

namespace RiderStandIn
{
    public static class Program
    {
        private static readonly object _outputLock = new object();

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: rider <solution file>");
                return 1;
            }

            registerServices();
            EventRouter.SubscribeToAll(eventReceived, EventSubscriptionThread.Current, false);

            var engine = RiderEngineBootstrap.StartRemoteEngine(FilePath.FromAbsolutePath(System.IO.Path.GetFullPath(args[0])), error => write("error " + error.Replace('\n', ' ')),
                () =>
                {
                    write("exited");
                    Environment.Exit(0);
                });
            if (engine == null)
                return 1;

            write("started");
            EventRouter.Publish(new RiderSolutionIsFullyLoaded(new BuildEngineId(DotNetCoreSdkDirectory.GetHighestDotNetSdkVersion())));

            string line;
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
                if (line.StartsWith("open "))
                    openToolWindow(line.Substring(5));
            }

            try
            {
                engine.Shutdown();
            }
            catch (nCrunch.TaskRunner.Ipc.IpcConnectionClosedException)
            {
                // An engine that has not started yet ends its process at once, before answering.
            }
            return 0;
        }

        /// <summary>
        /// What the plug-in's component registers in Rider's host before it starts the engine.
        /// </summary>
        private static void registerServices()
        {
            var settingsEngine = new SettingsEngine();
            var clientSettings = new ClientSettings();
            var coreSettings = new CoreSettings();
            settingsEngine.AddSettingsContainers(clientSettings, coreSettings);
            ServiceLocator.Instance.AddInstance(settingsEngine);
            ServiceLocator.Instance.AddInstance(clientSettings);
            ServiceLocator.Instance.AddInstance(coreSettings);

            ServiceLocator.Instance.AddType<IWorkingDirectory, WorkingDirectory>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddInstance<IErrorHandler>(new ErrorHandler());
            ServiceLocator.Instance.AddType<IThreadFactory, ThreadFactory>();
            ServiceLocator.Instance.AddInstance<ICoreMessageDispatcher>(new CoreMessageDispatcher());
            ServiceLocator.Instance.AddInstance<IExpressMessageDispatcher>(new ExpressMessageDispatcher());
            ServiceLocator.Instance.AddInstance<ICpuCoreAffinitiser>(new ClientCpuCoreAffinitiser(CpuAffinityAssignmentMode.Automatic));
            ServiceLocator.Instance.AddType<ProcessPoolSizeCalculator, ClientSideProcessPoolSizeCalculator>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IProcessPool, ProcessPool>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IExternalProcessManager, ExternalProcessManager>(ServiceLocator.LifeStyleType.Singleton);
        }

        private static void eventReceived(RoutedEvent e)
        {
            var riderEvent = e as SharedEvent;
            if (riderEvent == null || !riderEvent.IsRepublished)
                return;

            write(("event " + e.GetType().Name + " " + e).Replace("\r\n", " "));
            if (e is RiderShowToolWindowEvent showToolWindow)
                openToolWindow(showToolWindow.ToolWindowName);
            // Rider takes the window with that handle into its tool window; here the handle is written out.
            if (e is RiderToolWindowTransfer transfer)
                write("toolwindow " + transfer.ToolWindowName + " " + transfer.WindowHandle);
        }

        /// <summary>
        /// Rider's tool window of that name opens: it asks the engine for its content and reports
        /// itself visible, at 100% and 900x500.
        /// </summary>
        private static void openToolWindow(string toolWindowName)
        {
            EventRouter.Publish(new RiderToolWindowOpenRequested(toolWindowName));
            EventRouter.Publish(new RiderToolWindowScalingChangedEvent(toolWindowName, 1, 900, 500));
            EventRouter.Publish(new RiderToolWindowVisibilityChanged(true, toolWindowName));
        }

        private static void write(string line)
        {
            lock (_outputLock)
            {
                Console.WriteLine(line);
                Console.Out.Flush();
            }
        }
    }
}
