using System;
using nCrunch.Common.IO;

namespace nCrunch.TaskRunner.Ipc
{
	/// <summary>
	/// The engine's end of a pipe to a task process (FastIpcClient, WcfPipeClient): it makes proxies of objects that live
	/// in the other process.
	/// </summary>
	public interface IPipeClient : IDisposable
	{
		T CreateRemoteInstance<T>(FilePath remoteInstanceAssembly, Action<object> outOfBandMessageHandler);

		object CreateRemoteInstance(Type remoteInstanceType, FilePath remoteInstanceAssembly, Action<object> outOfBandMessageHandler);

		void TestConnection();

		void ResetConnection();
	}
}
