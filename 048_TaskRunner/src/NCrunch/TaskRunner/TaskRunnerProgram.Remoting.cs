/*
 * Starts a task runner: it parses positional arguments, creates a separate application domain
 * rooted at the environment directory, creates a TaskEnvironment inside it, and blocks on that
 * object until told to terminate. Main runs Initialise and then WaitForInstructions; a host can
 * instead pass one parameter string to InitialiseFromHost and then call WaitForInstructions. The
 * static m_TaskEnvironment set by SetupDomain links the steps, so waiting depends on Initialise
 * having succeeded.
 */
using System;
 using System.Diagnostics;
 using System.IO;
using System.Linq;
 using System.Reflection;
 using System.Text;
 using nCrunch.Common;

namespace nCrunch.TaskRunner
{
    public class TaskRunnerProgram
    {
        private static TaskEnvironment m_TaskEnvironment;

        public static void Main(string[] args)
        {
            Initialise(args);
            WaitForInstructions(null);
        }

        public static void Initialise(string[] args)
        {
            string ownerProcessId;             string masterChannelName;             string callbackChannelUri;             string processId;             string taskAssemblyPath;             string taskComponentFullName;             string configurationFilePath;             string environmentDirectory;
            
            try
            {
                if (args.Length < 5)
                    return;

                // Positions: owner process id, master channel, callback URI, process id, task
                // assembly path, component type name, environment directory, then an optional
                // configuration path.
                ownerProcessId = args[0];
                masterChannelName = args[1];
                callbackChannelUri = args[2];
                processId = args[3];
                taskAssemblyPath = args[4];
                taskComponentFullName = args[5];
                environmentDirectory = args[6];

                // Surrounding quotes are trimmed; when the path is absent an empty string goes to
                // the domain setup.
                if (args.Length > 7)
                    configurationFilePath = args[7].Trim('"');
                else
                    configurationFilePath = string.Empty;

                Environment.SetEnvironmentVariable("TASK_RUNNER_VARIABLE", "TASK_RUNNER_VALUE");

                SetupDomain(ownerProcessId, masterChannelName, callbackChannelUri, processId, taskAssemblyPath, taskComponentFullName, environmentDirectory, configurationFilePath);
            }
            catch ( Exception ex )
            {
                Console.Write( ex.ToString() );
            }
        }

        public static int InitialiseFromHost(string parameters)
        {
            var paramList = parameters;

            Initialise(StringHelper.SplitStringConsideringQuotes(paramList));
            return 0;
        }

        public static int WaitForInstructions(string notUsed)
        {
            try
            {
                // If Initialise failed, m_TaskEnvironment is null here and the resulting exception
                // is only written out.
                m_TaskEnvironment.WaitForInstructions();

            }
            catch ( Exception ex )
            {
                Console.Write( ex.ToString() );
            }
            // Reached on both the normal and the failed path.
            Process.GetCurrentProcess().Kill();
            return 0;
        }

        private static void SetupDomain(string ownerProcessId, string masterChannelName, string callbackChannelUri, string processId, string taskAssemblyPath, string taskComponentFullName, string environmentDirectory, string configurationFilePath)
        {
            var setup = new AppDomainSetup();
            setup.ApplicationName = "nCrunch Environment " + processId;
            // The child domain probes for assemblies from the environment directory.
            setup.ApplicationBase = environmentDirectory;
            setup.ConfigurationFile = configurationFilePath;

            var evidence = new System.Security.Policy.Evidence();
            evidence.AddHost(new System.Security.Policy.Zone(System.Security.SecurityZone.MyComputer) );
            evidence.AddHost(new System.Security.Policy.Url(typeof(TaskEnvironment).Assembly.CodeBase) );

            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;

            AppDomain domain = AppDomain.CreateDomain("RemoteDomain" + processId, evidence, setup, new System.Security.PermissionSet(System.Security.Permissions.PermissionState.Unrestricted), new System.Security.Policy.StrongName[0] );
            // TaskEnvironment derives from MarshalByRefObject, so this is a proxy and every call
            // on it runs in the child domain.
            m_TaskEnvironment = (TaskEnvironment) domain.CreateInstanceFromAndUnwrap( AppDomainHelper.GetLocationOnDisk(typeof(TaskEnvironment).Assembly), typeof(TaskEnvironment).FullName );

            m_TaskEnvironment.InitialiseAppDomain(int.Parse(ownerProcessId), masterChannelName, callbackChannelUri, processId, taskAssemblyPath, taskComponentFullName);
        }

        /// <summary>
        /// Tries an already loaded assembly with the same simple name, then .dll and .exe in the
        /// current directory, then beside this program's assembly; returns null when all four
        /// probes miss.
        /// </summary>
        private static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            var shortName = RemoveFullName(args.Name);

            var assemblyMatches = AppDomain.CurrentDomain.GetAssemblies().Where(a => shortName == a.GetName().Name).ToList();

            if (assemblyMatches.Count > 0)
                return assemblyMatches[0];

            var failedPathProbes = new StringBuilder();
            var runtimePath = Path.GetDirectoryName(AppDomainHelper.GetLocationOnDisk( typeof( TaskRunnerProgram).Assembly ));
            foreach (var pathProbe in new[] { Path.Combine(Directory.GetCurrentDirectory(), shortName) + ".dll", Path.Combine(Directory.GetCurrentDirectory(), shortName) + ".exe", Path.Combine(runtimePath, shortName) + ".dll", Path.Combine(runtimePath, shortName) + ".exe" })
            {
                if (File.Exists(pathProbe))
                    return Assembly.LoadFrom(pathProbe);

                failedPathProbes.AppendLine( pathProbe );
            }

            return null;

        }

        private static string RemoveFullName(string name)
        {
            var assemblyName = name;
            if (assemblyName.Contains(","))
                return assemblyName.Substring(0, assemblyName.IndexOf(','));
            return name;
        }
    }
}
