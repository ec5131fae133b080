/*
 * Creates per-engine copies of the working directory under a sandbox root, by default
 * LocalApplicationData\NCrunch\Engine. Each sandbox is an engine_<guid> directory with a lock file
 * listing one process id per line. Before a new sandbox is made, every engine_ directory whose
 * listed processes have all ended is deleted. A named mutex serialises this work across processes.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace nCrunch.RiderIntegration
{
	public class RiderEngineSandboxBuilder
    {
	    private readonly DirectoryPath _sandboxRootDirectory;
	    /// <summary>
	    /// The mutex is named, so every process on the machine that uses this builder contends for
	    /// the same one.
	    /// </summary>
	    private Mutex _sandboxHandlingMutex = new Mutex(false, "NCrunch.RiderEngineSandboxBuilder");

        public RiderEngineSandboxBuilder(DirectoryPath sandboxRootDirectory = null)
        {
            _sandboxRootDirectory = sandboxRootDirectory ?? DirectoryPath.FromSpecialFolder(Environment.SpecialFolder.LocalApplicationData).GetDirectory(@"NCrunch\Engine");
        }

        /// <summary>
        /// Returns true when the mutex is acquired within 10 seconds or when waiting throws, and
        /// false only on timeout.
        /// </summary>
        private bool safeWait(Mutex mutex)
        {
            try
            {
                if (mutex.WaitOne(10000))
                    return true;
            }
            catch
            {
                return true;
            }

            return false;
        }

        public DirectoryPath GetEngineSandbox()
        {
            safeWait(_sandboxHandlingMutex);
            try
            {
	            cleanUpStaleSandboxes();

				var sandboxPath = _sandboxRootDirectory.GetDirectory("engine_" + Guid.NewGuid().ToString());
				sandboxPath.EnsureExists();
				// The sandbox is locked to the current process before the copy, so a concurrent
				// cleanup will not treat it as stale.
				LockSandboxToProcess(sandboxPath, System.Diagnostics.Process.GetCurrentProcess().Id);

				var workingDirectory = ServiceLocator.Get<IWorkingDirectory>();
				workingDirectory.Value.CopyAll(sandboxPath);

				return sandboxPath;
			}
            finally
            {
                _sandboxHandlingMutex.ReleaseMutex();
            }
		}

        private void cleanUpStaleSandboxes()
        {
            if (!_sandboxRootDirectory.Exists())
                return;

            foreach (var sandbox in _sandboxRootDirectory.GetDirectories())
            {
                if (!sandbox.GetName().StartsWith("engine_"))
                    continue;

                // Any failure, such as a non-numeric line or a directory still in use, leaves that
                // sandbox in place and moves on to the next one.
                try
                {
                    var lockFile = sandbox.GetFile("lock");
                    // A sandbox with no lock file, or whose listed PIDs all refer to ended
                    // processes, is stale.
                    var isStale = true;

                    if (lockFile.Exists())
                    {
                        foreach (var pid in lockFile.ReadContentAsString(Encoding.UTF8).SplitByLineEndings())
                        {
                            if (pid.Length > 0 && Common.ProcessHelper.CheckProcessExists(int.Parse(pid)))
                            {
                                isStale = false;
                                break;
                            }
                        }
                    }

                    if (isStale)
                        sandbox.Delete();
                }
                catch
                {
                }
            }
        }

        public void LockSandboxToProcess(DirectoryPath sandbox, int processId)
        {
            var lockFile = sandbox.GetFile("lock");
			var existing = lockFile.Exists() ? lockFile.ReadContentAsString(Encoding.UTF8) : String.Empty;

			// The lock file is appended to, not overwritten: locking to host 1200 and then engine
			// 3400 leaves "1200\r\n3400\r\n".
			lockFile.WriteContent(existing + $"{ processId.ToString() }\r\n");
        }
    }
}
