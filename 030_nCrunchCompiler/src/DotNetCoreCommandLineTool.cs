/*
 * Locates dotnet.exe under the 64-bit Program Files directory and uses it to run "dotnet restore"
 * on a single project file. Locating the tool is repeated on every GetToolPath call under a static
 * lock, which also guards writes to the shared path field.
 */
using System.Diagnostics;
using nCrunch.Common.IO;
using System;

namespace nCrunch.Compiler
{
    public static class DotNetCoreCommandLineTool
    {
        public static void Restore(FilePath projectFilePath)
        {
            var toolPath = GetToolPath();

            var process = new Process()
            {
                StartInfo = new ProcessStartInfo(toolPath.AbsolutePath, $"restore \"{projectFilePath.AbsolutePath}\"")
                {
                    WorkingDirectory = projectFilePath.Directory.AbsolutePath,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = false,
                    RedirectStandardError = false
                },
                EnableRaisingEvents = true
            };

            // Output is not redirected, so nothing needs to drain the streams while the process
            // runs. Only the 60000 ms timeout is checked, and a process that overruns is left
            // running when the exception is thrown.
            process.Start();

            if (!process.WaitForExit(60000))
                throw new Exception($"Package restore did not complete withing 60 seconds: {toolPath.AbsolutePath} restore \"{projectFilePath.AbsolutePath}\"");
        }

        public static FilePath GetToolPath()
        {
            // The lock keeps concurrent callers from interleaving the lookup and the write to
            // dotnetAppPath.
            lock (ToolPathLock)
            {
                EnsureToolPathFound();

                return dotnetAppPath;
            }
        }

        /// <summary>
        /// Throws if either the dotnet directory or dotnet.exe is missing, which leaves any
        /// previously found path unchanged.
        /// </summary>
        private static void EnsureToolPathFound()
        {
            var dotnetInstallDirectory = DirectoryPath.FromAbsolutePath(ProgramFilesResolver.GetX64ProgramFiles()).GetDirectory("dotnet");
            if (!dotnetInstallDirectory.Exists())
                throw new Exception($"The expected .net core install directory ({dotnetInstallDirectory}) does not exist on this machine");

            var dotnetExePath = dotnetInstallDirectory.GetFile("dotnet.exe", false);
            if (!dotnetExePath.Exists())
                throw new Exception($"The expected .net core executable file ({dotnetExePath}) does not exist on this machine");

            dotnetAppPath = dotnetExePath;
        }

        private static FilePath dotnetAppPath;
        private static readonly object ToolPathLock = new object();
    }
}
