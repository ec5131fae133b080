/*
 * Passes directory-cleanup monitoring requests to the assigned remote communicator as a method
 * name plus arguments, so RemoteProxyCommunicator must be set before any call.
 */
using System.Reflection;
using nCrunch.Common.Ipc;

namespace nCrunch.Compiler.Workspacing
{
	public class ExternalWorkspaceCleanerProxy : ExternalWorkspaceCleaner, ICompositionProxyCommunicator
	{
		public override void BeginMonitoringDirectoryForCleanup(Common.IO.DirectoryPath directoryToMonitor, int[] processIdsToMonitor, Common.IO.DirectoryPath additionalDirectoryToCleanUp)
		{
			// The name comes from reflection, so renaming this method changes what is sent.
			RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod().Name, new object[] { directoryToMonitor, processIdsToMonitor, additionalDirectoryToCleanUp });
		}

		public IRemoteProxyCommunicator RemoteProxyCommunicator { get; set; }
	}
}
