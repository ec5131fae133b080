/*
 * Starts the task side of the engine host from command-line arguments. MainEntry runs Initialise,
 * which parses the arguments and builds a RiderTaskEnvironment through loadAppDomain, and then
 * runs WaitForInstructions, which starts that environment's IPC server. A static field holds the
 * environment and is shared by both steps. Failures in either step are written to the console and
 * to a file named ncruncherror in the current directory rather than thrown.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Rider.EngineHost;
using nCrunch.TaskRunner;

namespace NCrunch.TaskRunner
{
    public class RiderTaskRunnerProgram
    {
        private static RiderTaskEnvironment _taskEnvironment;

        public const string NCrunchInstallPathEnvironmentVariableName = "NCrunch.InstallPath";

        public static void MainEntry(string[] args)
        {
            Initialise(args);
            WaitForInstructions(null);
        }

        public static void HookUpResolver()
        {
            TaskEnvironmentLightweightAssemblyResolver.Hookup();
        }

        //Application initialisation. Here we setup the task environment
        //and load the task controlled by this process.
        public static void Initialise(string[] args)
        {
            try
            {
                // At least seven positional arguments are needed; with fewer, nothing is set up
                // and nothing is logged.
                if (args.Length < 7)
                    return;

                var ownerProcessId = args[0];
                var callbackUri = args[1];
                var externalProcessId = args[2];
                var taskAssemblyPath = args[3];
                var taskComponentFullName = args[4];
                var appDomainBaseDirectory = args[5];
                var stringCachingAllowed = args[6];

                // An optional eighth argument has surrounding double quotes trimmed off; without
                // it the path is empty.
                var configFilePath = args.Length > 7 ? args[7].Trim('\"') : string.Empty;

                Environment.SetEnvironmentVariable("NCrunch", "1");

                loadAppDomain(ownerProcessId, callbackUri, externalProcessId, taskAssemblyPath, taskComponentFullName, appDomainBaseDirectory, stringCachingAllowed, configFilePath);
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                File.WriteAllText("ncruncherror", ex.ToString());
            }
        }

        //Start the main IPC accept loop
        public static int WaitForInstructions( string notUsed)
        {
            try
            {
                // If Initialise returned early or threw before the environment was created, this
                // call throws and the exception is logged below.
                _taskEnvironment.WaitForInstructions();
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                File.WriteAllText("ncruncherror", ex.ToString());
            }

            return 0;
        }

        private static void loadAppDomain(string ownerProcessId, string callbackUri, string externalProcessid, string taskAssemblyPath, string taskComponentFullName, string appDomainBaseDirectory, string stringCachingAllowed, string configFilePath)
        {
            ExecutionPlatform.AppDomainBaseDirectory = DirectoryPath.FromAbsolutePath(appDomainBaseDirectory);

            ExecutionPlatform.RegisterLoadedAssembly(ExecutionPlatform.GetAssembly(typeof(nCrunch.Rider.EngineHost.Program)));
            ExecutionPlatform.RegisterLoadedAssembly(ExecutionPlatform.GetAssembly(typeof(ExecutionPlatform)));

            _taskEnvironment = new RiderTaskEnvironment();
            // int.Parse and bool.Parse throw on malformed text, and Initialise catches and logs
            // that exception.
            _taskEnvironment.InitialiseAppDomain(int.Parse(ownerProcessId), callbackUri, externalProcessid, taskComponentFullName, bool.Parse(stringCachingAllowed));

            // Paths that already contain .Net6 in any letter case are kept; otherwise every .dll
            // is replaced, so Tasks.dll becomes Tasks.Net6.dll.
            var resolvedTaskAssemblyPath = taskAssemblyPath.Contains(".Net6", StringComparison.OrdinalIgnoreCase) ? taskAssemblyPath : 
                taskAssemblyPath.Replace(".dll", ".Net6.dll");

            _taskEnvironment.LoadTaskAssembly(resolvedTaskAssemblyPath);
        }
    }
}
