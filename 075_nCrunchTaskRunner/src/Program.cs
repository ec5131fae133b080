/*
 * Entry point of the task process. While starting it resolves assemblies from the working
 * directory or the install path, reads seven positional arguments and sets up the execution
 * platform and assembly resolution. It then loads the task component type, builds a serialization
 * contract around it, starts a FastIpcServer named by the third argument and blocks until
 * TaskEnvironmentController is told to exit, after which the process kills itself. Startup
 * failures are written to an "ncruncherror" file in the current directory, and a ProcessWatcher on
 * the owner process id is given a callback that exits the process.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.TaskRunner;
using nCrunch.TaskRunner.Ipc.Fast;

public class Program
{
    private static string _workingDir;
    public const string NCrunchInstallPathEnvironmentVariableName = "NCrunch.InstallPath";

    private static void writeExceptionToErrorFile(Exception ex)
    {
        // FileMode.Create overwrites any earlier error file, so only the latest failure is kept.
        using (var errorLog = new FileStream("ncruncherror", FileMode.Create, System.IO.FileAccess.Write, FileShare.Read))
        {
            var bytes = Encoding.UTF8.GetBytes($"Failure in TaskRunner.DotNetCore->Program\r\n{ex}\r\n{ex.StackTrace}");
            errorLog.Write(bytes, 0, bytes.Length);
        }
    }
    
    public static void Main(string[] args)
    {
        try
        {
            innerMain(args);
        }
        catch (Exception ex)
        {
            writeExceptionToErrorFile(ex);
        }
    }

    private static void innerMain(string[] args)
    {
        _workingDir = Directory.GetCurrentDirectory();
        // Registered first so that assemblies needed during startup can be found; it is removed
        // again before custom resolution takes over.
        AssemblyLoadContext.Default.Resolving += lightweightResolve;
        Initialise(args);
    }

    private static Assembly lightweightResolve(AssemblyLoadContext context, AssemblyName name)
    {
        var assemblyName = name.Name;
        if (!assemblyName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            assemblyName += ".dll";

        var assemblyFile = Path.Combine(_workingDir, assemblyName);
        if (File.Exists(assemblyFile))
            return context.LoadFromAssemblyPath(assemblyFile);

        // Falls back to the install path taken from the environment, or to the root "\\" when that
        // variable is unset.
        assemblyFile = Path.Combine(Environment.GetEnvironmentVariable(NCrunchInstallPathEnvironmentVariableName) ?? "\\", assemblyName);
        if (File.Exists(assemblyFile))
            return context.LoadFromAssemblyPath(assemblyFile);

        // Returning null lets the runtime report the load failure; the error file records which
        // name could not be found.
        writeExceptionToErrorFile(new Exception("Could not resolve assembly: " + name.ToString()));
        return null;
    }

    public static void Initialise(string[] args)
    {
        // With fewer than seven arguments the method returns quietly without starting anything.
        if (args.Length < 7)
            return;

        var ownerProcessId = args[0];
        var callbackUri = args[1];
        var externalProcessId = args[2];
        var taskAssemblyFile = args[3];
        var taskComponentFullName = args[4];
        var appDomainBaseDir = args[5];
        var enableStringCaching = args[6];

        // Child processes inherit this variable along with the current process.
        Environment.SetEnvironmentVariable("NCrunch", "1");

        startTaskRunner(
            int.Parse(ownerProcessId),
            callbackUri,
            externalProcessId,
            FilePath.FromAbsolutePath(taskAssemblyFile),
            taskComponentFullName,
            DirectoryPath.FromAbsolutePath(appDomainBaseDir),
            bool.Parse(enableStringCaching));
    }

    private static void startTaskRunner(
        int ownerProcessId,
        string callbackUri,
        string externalProcessId,
        FilePath taskAssemblyPath,
        string taskComponentFullName,
        DirectoryPath appDomainBaseDirectory,
        bool stringCachingAllowed)
    {
        // The handler prints the exception and then holds the failing thread asleep for
        // int.MaxValue milliseconds.
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

        new ProcessWatcher(ownerProcessId, () => Environment.Exit(0));
        
        ExecutionPlatform.AppDomainBaseDirectory = appDomainBaseDirectory;
        ExecutionPlatform.RegisterLoadedAssembly(ExecutionPlatform.GetAssembly(typeof(Program)));
        ExecutionPlatform.RegisterLoadedAssembly(ExecutionPlatform.GetAssembly(typeof(ExecutionPlatform)));
        // The startup resolver is removed before CustomAssemblyResolver installs its own logic.
        AssemblyLoadContext.Default.Resolving -= lightweightResolve;
        CustomAssemblyResolver.ApplyCustomAssemblyResolutionLogic();

        if (!taskAssemblyPath.Exists())
            throw new Exception("Unable to start task runner.  Task assembly '" + taskAssemblyPath + "' was not found");

        var taskAssembly = ExecutionPlatform.LoadAssembly(taskAssemblyPath);
        var taskComponentType = taskAssembly.GetType(taskComponentFullName);
        if (taskComponentType == null)
            throw new Exception("Unable to start task runner.  Could not load type '" + taskComponentFullName + "' from assembly '" +
                                taskAssembly.GetLocationOnDisk() + "'");

        // The data contract covers the controller, the process id query and the task component
        // type.
        var contract = new SerializationContract(
            new[] { typeof(TaskEnvironmentController), typeof(ProcessIdQuery), taskComponentType }, true, false);

        // The server runs its own background read thread, so the constructed object does not need
        // to be kept.
        new FastIpcServer(contract, externalProcessId, stringCachingAllowed);
        TaskEnvironmentController.WaitForInstructions();
        // Kill ends the process even while foreground threads started by the task are still
        // running.
        System.Diagnostics.Process.GetCurrentProcess().Kill();
    }

    private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        Console.WriteLine("An exception was thrown in the Task Environment: " + e.ExceptionObject);
        Thread.Sleep(int.MaxValue);
    }
}
