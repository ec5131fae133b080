/*
 * Reads the current session id and log directory from a 1024-byte shared block named after the
 * host process id, and re-reads them whenever a version counter in the block changes.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	[DebuggerStepThrough]
	public class RdiSessionIdReference : IDisposable
	{
		private RuntimeSharedMemory _sharedMemory;
		private unsafe uint* _sessionVersion;
		private unsafe byte* _sessionId;
		private unsafe ushort* _logDirectorySize;
		private unsafe byte* _logDirectory;
		private volatile uint _currentSessionVersion;
		public string LogDirectory;
		public string SessionId;

		public unsafe RdiSessionIdReference()
		{
			var uniqueName = $"NCrunch_{Win32.GetEnvironmentVariable(SharedMemoryExecutionDataRecorder.HostProcessIdEnvironmentVariableName)}_LogDirectoryReference";

			// The layout is a uint version at byte 0, 72 bytes of UTF-16 session id (36 chars) at
			// byte 4, a ushort directory byte count at byte 76, and the UTF-16 directory bytes
			// from byte 78. A directory of up to 946 bytes fits in the block.
			_sharedMemory = new RuntimeSharedMemory(uniqueName, 1024);
			_sessionVersion = (uint*)_sharedMemory.GetPointer(0);
			_sessionId = (byte*)(_sessionVersion + 1);
			_logDirectorySize = (ushort*)(_sessionId + 72);
			_logDirectory = (byte*)(_logDirectorySize + 1);

			initialiseSession();
		}

		public unsafe bool CheckForNewSession()
		{
			// Any change in the stored version counts as a new session, not just an increase.
			if (*_sessionVersion != _currentSessionVersion)
			{
				initialiseSession();
				return true;
			}

			return false;
		}

		private unsafe void initialiseSession()
		{
			_currentSessionVersion = *_sessionVersion;

			var idChars = new byte[72];
			Marshal.Copy(new IntPtr(_sessionId), idChars, 0, idChars.Length);
			// All 72 bytes are decoded, so a shorter id keeps its trailing NUL chars.
			SessionId = Encoding.Unicode.GetString(idChars);

			var directorySize = *_logDirectorySize;
			var directoryBytes = new byte[directorySize];
			Marshal.Copy(new IntPtr(_logDirectory), directoryBytes, 0, directoryBytes.Length);
			LogDirectory = Encoding.Unicode.GetString(directoryBytes);
		}

		public void Dispose()
		{
			_sharedMemory.Dispose();
		}
	}
}
