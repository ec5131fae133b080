/*
 * Hosts the grid node in a console process. Main hooks Ctrl+C and Ctrl+Break, records its process
 * id in an environment variable, and registers settings and services with the service locator. It
 * then creates and starts the server. The server sits in a static field that the termination
 * handler and the recycler share. After a successful start, Main reports the port and the
 * encryption mode, then calls InitialisationComplete. A failed start prints the error and waits
 * for a key before returning.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Core.Logging;
using nCrunch.Core.Settings;
using nCrunch.GridNode;
using nCrunch.GridNode.Recycler;

namespace NCrunch.GridNode.Console
{
    public partial class Program
    {
        private delegate bool EventHandler(ControlType signal);

        /// <summary>
        /// Null until Main builds the server, so a signal during startup exits without disposing
        /// anything.
        /// </summary>
        private static GridNodeServer _server;

        [DllImport("Kernel32", EntryPoint = "SetConsoleCtrlHandler")] 
        static extern bool SetConsoleCtrlHandler(EventHandler handler, bool add);

        /// <summary>
        /// Public and replaceable. The default suspends the calling thread, which keeps Main from
        /// returning while the server runs.
        /// </summary>
        public static Action InitialisationComplete = () => Thread.CurrentThread.Suspend();

        /// <summary>
        /// Disposes the server with true, waits four seconds for shutdown, then exits with code 0.
        /// Because Environment.Exit does not return, the false result is never seen.
        /// </summary>
        private static bool terminationHandler(ControlType signal) {  
            
            if (_server != null)
            {
                
                System.Console.WriteLine($"Terminating gridnode with {_server.ActiveServerNodes.Count} connections active...");

                _server.Dispose(true);

                Thread.Sleep(millisecondsTimeout: 4000);
                   
            }
                      
            Environment.Exit(exitCode: 0);  
            
            return false;  
            
        }

        public static void Main(string[] args)
        {
            // Maps the key that was pressed to the matching ControlType. The handler exits the
            // process, so the cancel flag is never set.
            System.Console.CancelKeyPress += (sender, e) => terminationHandler(e.SpecialKey == ConsoleSpecialKey.ControlBreak ? ControlType.CtrlBreak : ControlType.CtrlC);
            
            // Stored in this process's environment, which child processes it starts will inherit.
            Environment.SetEnvironmentVariable("NCrunch.MasterProcessId", Process.GetCurrentProcess().Id.ToString());

            System.Console.WriteLine("Now initialising NCrunch Grid Node using console host.  Version is " + typeof(Program).Assembly.GetName().Version);

            try
            {
                CustomAssemblyResolver.ApplyCustomAssemblyResolutionLogic();

                PreinitialiseSettings();

                // Command-line args reach the node only through this settings block.
                GridNodeServiceInitialiser.InitialiseServiceLocatorForRuntimeEnvironment(new ISharedMemoryLogListener[] { new CoreConsoleLogListener() }, CommandLineParameterSettingsBlock.CreateForGridNode(args));

                _server = new GridNodeServer();

                // The recycler is built around this same server instance, so disposal through
                // either path affects one server.
                ServiceLocator.Instance.AddInstance<GridNodeServer>(_server);
                ServiceLocator.Instance.AddInstance<IGridNodeServiceRecycler>(new GridNodeConsoleRecycler(_server));

                _server.Start();
            }
            catch (Exception e)
            {
                System.Console.WriteLine("ERROR: Failed to start grid node: " + e);
                System.Console.WriteLine("Press any key to exit");
                System.Console.ReadKey();

                // We wont exit gracefully from here.  The Grid Node devops role will need to configure
                // WinSvc to restart the service subsequent to failure.  See the GridNode install docs to read about
                // configuring the service for failure scenarios following upgrade issues.

                return;
            }

            System.Console.WriteLine("Grid node successfully started and is listening for connections on port " + _server.ListeningPort, EventLogEntryType.Information);
            // Read after start. This one flag picks which of the two notices prints.
            if (ServiceLocator.Get<GridNodeSettings>().UseEncryption.Get())
            {
                System.Console.WriteLine("Encrypted connections require a private invitation. Use Copy connection invitation in the node configuration tool; invitations are not written to console logs.");
            }
            else
            {
                System.Console.WriteLine("Encryption is disabled. Clients must explicitly select No encryption. Use only on secure internal networks.");
            }
            // With the default action, the main thread stops here. A replacement that returns lets
            // Main end.
            InitialisationComplete();
        }

        /// <summary>
        /// Registers both settings containers and a SettingsEngine, then hands the grid node
        /// settings and the core settings to the engine, in that order.
        /// </summary>
        public static void PreinitialiseSettings()
        {
            var coreSettings = new CoreSettings();
            ServiceLocator.Instance.AddInstance<CoreSettings>(coreSettings);

            var gridNodeSettings = new GridNodeSettings();
            ServiceLocator.Instance.AddInstance<GridNodeSettings>(gridNodeSettings);

            var settingsEngine = new SettingsEngine();
            ServiceLocator.Instance.AddInstance<SettingsEngine>(settingsEngine);
            settingsEngine.AddSettingsContainers(gridNodeSettings, coreSettings);
        }
    }
}
