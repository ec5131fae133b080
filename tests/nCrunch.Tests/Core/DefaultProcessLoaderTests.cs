/*
 * Checks how DefaultProcessLoader picks a launcher in bin for a framework version and processor
 * architecture, the command line it builds, and a real launch served over its IPC pipe. The live
 * test keeps the loader's call order: LoadProcess returns a process that has not started,
 * CreatePipeClient opens the client under the same id, the process is started, and
 * ConnectToProcess fills in the process id and IPC target.
 */
using System;
using System.Diagnostics;
using System.IO;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core.ProcessManagement;
using nCrunch.TaskRunner;
using nCrunch.TaskRunner.Ipc;
using Xunit;

namespace nCrunch.Tests.Core
{
    public class DefaultProcessLoaderTests
    {
        /// <summary>
        /// Three levels up from the test assembly's base directory, then bin, so the build output
        /// must sit at that depth.
        /// </summary>
        private static readonly DirectoryPath BinDirectory = DirectoryPath.FromAbsolutePath(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "bin")));

        /// <summary>
        /// The name joins the version digits to the architecture, so 4.7.2 with x86 gives
        /// TaskRunner472.x86. The 4.0 and 3.5 rows expect an upper-case N, and 3.5 expects the 2.0
        /// launcher.
        /// </summary>
        [Theory]
        [InlineData(DotNetClassicFrameworkVersion.Framework_4_8, EffectiveProcessorArchitecture.x64, "nCrunch.TaskRunner48.x64.exe")]
        [InlineData(DotNetClassicFrameworkVersion.Framework_4_7_2, EffectiveProcessorArchitecture.x86, "nCrunch.TaskRunner472.x86.exe")]
        [InlineData(DotNetClassicFrameworkVersion.Framework_4_0, EffectiveProcessorArchitecture.x64, "NCrunch.TaskRunner40.x64.exe")]
        [InlineData(DotNetClassicFrameworkVersion.Framework_3_5, EffectiveProcessorArchitecture.x86, "NCrunch.TaskRunner20.x86.exe")]
        public void TheLauncherFollowsTheFrameworkVersionAndBitness(DotNetClassicFrameworkVersion frameworkVersion, EffectiveProcessorArchitecture architecture, string launcher)
        {
            var exeFile = new DefaultProcessLoader(BinDirectory).GetProcessExeFile(frameworkVersion, architecture, "Test");

            Assert.Equal(BinDirectory.GetFile(launcher), exeFile);
            Assert.True(exeFile.Exists(), exeFile + " is not built");
            // AnyCpu follows the running process: IntPtr.Size is 8 in a 64-bit process, which
            // gives the x64 launcher, and x86 otherwise.
            Assert.Equal(BinDirectory.GetFile(IntPtr.Size == 8 ? "nCrunch.TaskRunner48.x64.exe" : "nCrunch.TaskRunner48.x86.exe"),
                new DefaultProcessLoader(BinDirectory).GetProcessExeFile(DotNetClassicFrameworkVersion.Framework_4_8, EffectiveProcessorArchitecture.AnyCpu, null));
        }

        [Fact]
        public void TheArgumentsComeInTheOrderTheTaskRunnerReadsThem()
        {
            var configFile = BinDirectory.GetFile("test.config");
            var parameters = new ProcessLoadParameters(typeof(ProcessIdQuery)).WithFrameworkVersion(DotNetClassicFrameworkVersion.Framework_4_6_1).WithProcessorArchitecture(EffectiveProcessorArchitecture.x86).WithConfigFilePath(configFile);

            var startInfo = new DefaultProcessLoader(BinDirectory).LoadProcess(parameters, 42, "callback", "pipe1", false).StartInfo;

            var launcher = BinDirectory.GetFile("nCrunch.TaskRunner461.x86.exe").AbsolutePath;
            // Expected order: parent id 42, the quoted callback, the unquoted pipe name, the
            // quoted assembly path, the type's full name, the quoted app domain base directory,
            // the boolean written as False, and the quoted config path last.
            var arguments = $"42 \"callback\" pipe1 \"{typeof(ProcessIdQuery).Assembly.Location}\" {typeof(ProcessIdQuery).FullName} \"{parameters.AppDomainBaseDirectory.AbsolutePath}\" False \"{configFile.AbsolutePath}\"";
            // With '/' as the directory separator the launcher runs through mono, with its quoted
            // path put before the same arguments; otherwise the executable is started directly.
            if (Path.DirectorySeparatorChar == '/')
                Assert.Equal(("mono", $"\"{launcher}\" {arguments}"), (startInfo.FileName, startInfo.Arguments));
            else
                Assert.Equal((launcher, arguments), (startInfo.FileName, startInfo.Arguments));
            Assert.Equal(BinDirectory.AbsolutePath, startInfo.WorkingDirectory);
        }

        /// <summary>
        /// Starts a launcher from bin/ as the engine does and talks to it over the fast IPC pipe.
        /// </summary>
        [Fact]
        public void ALauncherIsStartedAndServesItsIpcTarget()
        {
            var loader = new DefaultProcessLoader(BinDirectory);
            var parameters = new ProcessLoadParameters(typeof(ProcessIdQuery)).WithFrameworkVersion(DotNetClassicFrameworkVersion.Framework_4_8).WithStringCachingAllowed();
            // A new id for each run, passed where the first test passes pipe1 and also to
            // CreatePipeClient, so both ends agree on it.
            var externalProcessId = Guid.NewGuid().ToString("N");

            var process = loader.LoadProcess(parameters, Process.GetCurrentProcess().Id, "callback", externalProcessId, false);
            var externalProcess = new ExternalProcess
            {
                ExternalProcessId = externalProcessId,
                LaunchedProcess = process,
                PipeClient = loader.CreatePipeClient(new nCrunch.Common.Serialization.SerializationContract(new[] { typeof(TaskEnvironmentController), typeof(ProcessIdQuery), typeof(ProcessIdQuery) }, true, false), true, externalProcessId)
            };
            try
            {
                Assert.True(process.Start());
                loader.ConnectToProcess(externalProcess, parameters, null);

                Assert.Equal(process.Id, externalProcess.PhysicalProcessId);
                // GetProcessId runs in the launched process, so a matching id shows the call
                // crossed the pipe.
                Assert.Equal(process.Id, ((ProcessIdQuery)externalProcess.IpcTarget).GetProcessId());
            }
            finally
            {
                // Sits in finally so a failed assert still ends the launcher; the pipe client is
                // disposed only after the process is terminated.
                externalProcess.Terminate();
                externalProcess.PipeClient.Dispose();
            }

            Assert.True(process.HasExited);
        }
    }
}
