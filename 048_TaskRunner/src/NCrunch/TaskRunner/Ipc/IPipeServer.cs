using System;

namespace nCrunch.TaskRunner.Ipc
{
	/// <summary>
	/// The task process's end of a pipe (FastIpcServer, WcfPipeServer): it serves requests from construction until disposed.
	/// </summary>
	public interface IPipeServer : IDisposable
	{
	}
}
