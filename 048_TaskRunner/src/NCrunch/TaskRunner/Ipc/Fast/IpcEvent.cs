using System;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace nCrunch.TaskRunner.Ipc.Fast
{
	/// <summary>
	/// A manual-reset event shared between processes, standing for a named kernel event: Mono and .NET on Linux do not share
	/// named events between processes. Its state is a flag in a small file mapped by both processes (see Win32), stored as
	/// "changed from the initial state", so that whichever end creates the file, it starts in the initial state. Waits poll.
	/// </summary>
	public class IpcEvent : WaitHandle
	{
		private readonly MemoryMappedFile _file;
		private readonly MemoryMappedViewAccessor _flag;
		private readonly bool _initialState;

		public IpcEvent(string name, bool initialState)
		{
			_initialState = initialState;
			_file = Win32.OpenSharedFile(name, sizeof(int));
			_flag = _file.CreateViewAccessor(0, sizeof(int));
		}

		public bool IsSet
		{
			get
			{
				Thread.MemoryBarrier();
				return (_flag.ReadInt32(0) != 0) != _initialState;
			}
		}

		public bool Set()
		{
			Thread.MemoryBarrier();
			_flag.Write(0, _initialState ? 0 : 1);
			return true;
		}

		public bool Reset()
		{
			_flag.Write(0, _initialState ? 1 : 0);
			Thread.MemoryBarrier();
			return true;
		}

		/// <summary>
		/// WaitHandle.WaitAny for arrays holding IpcEvents: returns the lowest index that is signalled, or WaitTimeout. It
		/// spins briefly, then sleeps between looks, longer once the wait has lasted a while.
		/// </summary>
		public static int WaitAny(WaitHandle[] waitHandles, int millisecondsTimeout = Timeout.Infinite)
		{
			var stopwatch = Stopwatch.StartNew();
			for (var pass = 0; ; pass++)
			{
				for (var i = 0; i < waitHandles.Length; i++)
				{
					var ipcEvent = waitHandles[i] as IpcEvent;
					if (ipcEvent != null ? ipcEvent.IsSet : waitHandles[i].WaitOne(0))
						return i;
				}

				if (millisecondsTimeout != Timeout.Infinite && stopwatch.ElapsedMilliseconds >= millisecondsTimeout)
					return WaitTimeout;

				if (pass < 50)
					Thread.Yield();
				else
					Thread.Sleep(stopwatch.ElapsedMilliseconds < 1000 ? 1 : 10);
			}
		}

		protected override void Dispose(bool explicitDisposing)
		{
			_flag.Dispose();
			_file.Dispose();
			base.Dispose(explicitDisposing);
		}
	}
}
