namespace nCrunch.TaskRunner.Ipc.Fast
{
	/// <summary>
	/// Allows a byte stream to be read from shared memory. The writer signals when data is
	/// available, which triggers the reading process. This read process lies idle when
	/// a signal is not sent.
	/// </summary>
	public unsafe class IpcReader : System.IDisposable
	{
		/// <summary>
		/// Gets the size of the buffer that includes header and usable bytes.
		/// </summary>
		/// <value>The SHM buffer.</value>
		public const int IpcTotalBufferSize = 50000;

		/// <summary>
		/// Gets the size of the full buffer that is used for transferring data. Does not include any bytes that are used for marking the buffer ready to
		/// send or empty.
		/// </summary>
		/// <value>The usable size of the buffer.</value>
		public const int IpcUsableBufferSize = 49996;

		private System.IntPtr _file;
		private System.IntPtr _view;

		private IpcEvent _dataAvailableSyncEvent;
		private IpcEvent _allDataReadSyncEvent;
		private IpcEvent _readerInitWaitHandle;
		private IpcEvent _connectionClosedEvent;

		private System.Threading.WaitHandle[] _waitHandles;

		/// <summary>
		/// Kept between Read calls, so a block that is read only partly is finished by the next
		/// Read.
		/// </summary>
		private int _bytesLeftInBuffer;
		private byte* _bufferItor;

		private volatile bool _readerIsActive;
		private volatile bool _isDisposed;

		private System.String _mapName;

		private readonly object _disposeLockHandle = new object();

		/// <summary>
		/// <para>
		/// Creates an IPC Reader and initialises it with the specified mapping name. Does not open
		/// memory map or synchronisation objects until Initialise() is called.
		/// </para>
		/// <para>
		/// The size of the buffer that is reserved for this process is IpcTotalBufferSize.
		/// </para>
		/// </summary>
		/// <param name="mapName">The name of this IPC map, used internally to locate data.</param>
		public IpcReader(
			System.String mapName)
		{
			_mapName = mapName;
			_readerInitWaitHandle = IpcSynchronisation.GetReaderInitWaitHandle(mapName);
			// Opened here so Dispose can signal them even before Initialise has run.
			_connectionClosedEvent = IpcSynchronisation.GetConnectionClosedWaitHandle(_mapName);
		}

		/// <summary>
		/// Initialises this IPC Reader and begins listening for writes.
		/// </summary>
		/// <exception cref="System.Exception">
		/// If the <b>Initialise()</b> function fails to
		/// open the memory map.
		/// </exception>
		/// <remarks>
		/// Call once, before calling <b>Read</b>!
		/// On abortive termination of the program, you must free
		/// Unmanaged resources with the <b>Dispose()</b>.
		/// </remarks>
		public void Initialise()
		{
			Initialise(-1);
		}

		public void Initialise(int timeoutInMilliseconds)
		{
			Initialise(timeoutInMilliseconds, null);
		}

		public void Initialise(int timeoutInMilliseconds, System.Threading.WaitHandle cancellationWaitHandle)
		{
			// -1 waits with no time limit.
			if (timeoutInMilliseconds < -1)
			{
				throw new System.ArgumentOutOfRangeException("timeoutInMilliseconds");
			}

			// When a cancellation handle is given, it is index 0.
			var waitResult = IpcEvent.WaitAny(cancellationWaitHandle == null ? new System.Threading.WaitHandle[] { _readerInitWaitHandle } : new System.Threading.WaitHandle[] { cancellationWaitHandle, _readerInitWaitHandle }, timeoutInMilliseconds);
			if (waitResult == System.Threading.WaitHandle.WaitTimeout)
			{
				throw new System.TimeoutException("Timed out waiting for IPC endpoint " + _mapName);
			}

			if (cancellationWaitHandle != null && waitResult == 0)
			{
				throw new IpcConnectionClosedException();
			}

			System.Threading.Monitor.Enter(_disposeLockHandle);
			try
			{
				// Checked again under the lock because Dispose or cancellation may have happened
				// between the wait and taking the lock.
				if (_isDisposed || (cancellationWaitHandle != null && cancellationWaitHandle.WaitOne(0)))
				{
					throw new IpcConnectionClosedException();
				}

				_file = Win32.OpenFileMapping(4u, false, _mapName);
				int err = System.Runtime.InteropServices.Marshal.GetLastWin32Error();

				if (isInvalid(_file) && err != 0)
				{
					throw new System.Exception("OpenFileMapping error: " + err);
				}

				_view = Win32.MapViewOfFile(_file, 4, 0, 0, System.UIntPtr.Zero);
				err = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
				if (isInvalid(_view) && err != 0)
				{
					throw new System.Exception("MapViewOfFile error: " + err);
				}

				_dataAvailableSyncEvent = IpcSynchronisation.GetDataAvailableWaitHandle(_mapName);
				_allDataReadSyncEvent = IpcSynchronisation.GetAllDataReadWaitHandle(_mapName);

				_waitHandles = new System.Threading.WaitHandle[] { _dataAvailableSyncEvent, _connectionClosedEvent };
				Win32.DeleteSharedFiles(_mapName);
			}
			finally
			{
				System.Threading.Monitor.Exit(_disposeLockHandle);
			}
		}

		private bool isInvalid(
			System.IntPtr handle)
		{
			return handle == System.IntPtr.Zero || handle == new System.IntPtr(-1);
		}

		/// <summary>
		/// Reads a set number of bytes over shared memory from the write source.
		/// </summary>
		/// <param name="bytesToRead">Says how many bytes to read from shared memory from the writer.</param>
		/// <returns>
		/// A <b>System.Byte</b> array of size <i>bytesToRead</i>.
		/// </returns>
		public byte[] Read(
			int bytesToRead)
		{
			var cs = new System.Byte[bytesToRead];
			Read(cs, 0, bytesToRead);
			return cs;
		}

		public void Read(
			byte[] dest,
			int destOffset,
			int count)
		{
			fixed (byte* d = dest)
			{
				Read(d + destOffset, count);
			}
		}

		/// <summary>
		/// Reads bytes until we have reached the size of the requested data.
		/// </summary>
		/// <param name="dest">The bytes that need to be output.</param>
		/// <param name="count">The number of bytes to read.</param>
		[System.Diagnostics.DebuggerStepThrough]
		public void Read(
			byte* dest, 
			int count)
		{
			System.Threading.Monitor.Enter(_disposeLockHandle);
			try
			{
				if (_isDisposed)
				{
					throw new IpcConnectionClosedException();
				}

				_readerIsActive = true;
			}
			finally
			{
				System.Threading.Monitor.Exit(_disposeLockHandle);
			}

			try
			{
				while (count > 0)
				{
					// Runs on every pass. Data-available is reset only when a block is used up, so
					// leftover bytes are read on the next pass.
					var waitResult = IpcEvent.WaitAny(_waitHandles);
					if (_waitHandles[waitResult] == _connectionClosedEvent)
					{
						throw new IpcConnectionClosedException();
					}

					// A new block starts with a 4-byte length, then the data. With a 50000-byte
					// total, 49996 bytes are left for data.
					if (_bytesLeftInBuffer == 0)
					{
						_bufferItor = (byte*)_view.ToPointer();
						var bufferLength = *(int*)_bufferItor;
						// Stops a bad length from copying past the end of the mapped view.
						if (bufferLength < 0 || bufferLength > IpcUsableBufferSize)
						{
							throw new System.IO.InvalidDataException("IPC buffer length out of range: " + bufferLength);
						}

						_bytesLeftInBuffer = bufferLength;
						_bufferItor += sizeof(int);
					}

					var bytesToCopyoutOfTheBuffer = System.Math.Min(count, _bytesLeftInBuffer);
					nCrunch.Common.Buffering.BufferHelper.CopyMemory(_bufferItor, dest, bytesToCopyoutOfTheBuffer);
					dest += bytesToCopyoutOfTheBuffer;
					_bufferItor += bytesToCopyoutOfTheBuffer;

					count -= bytesToCopyoutOfTheBuffer;
					_bytesLeftInBuffer -= bytesToCopyoutOfTheBuffer;

					if (_bytesLeftInBuffer == 0)
					{
						// Reset before signalling the writer. In the other order, the writer could
						// refill the block and set data-available before this Reset, and that
						// signal would be lost.
						_dataAvailableSyncEvent.Reset();
						_allDataReadSyncEvent.Set();
					}
				}
			}
			catch (System.ObjectDisposedException)
			{
				throw new IpcConnectionClosedException();
			}
			finally
			{
				// Clears the active flag and does any cleanup that Dispose left for this thread.
				System.Threading.Monitor.Enter(_disposeLockHandle);
				try
				{
					_readerIsActive = false;
					if (_isDisposed)
					{
						cleanup();
					}
				}
				finally
				{
					System.Threading.Monitor.Exit(_disposeLockHandle);
				}
			}
		}

		/// <summary>
		/// Callers hold _disposeLockHandle. The connection-closed event is closed in Dispose, not
		/// here.
		/// </summary>
		private void cleanup()
		{
			Win32.UnmapViewOfFile(_view);
			Win32.CloseHandle(_file);

			if (_dataAvailableSyncEvent != null)
			{
				_dataAvailableSyncEvent.Close();
			}

			if (_allDataReadSyncEvent != null)
			{
				_allDataReadSyncEvent.Close();
			}

			if (_readerInitWaitHandle != null)
			{
				_readerInitWaitHandle.Close();
			}
		}

		/// <summary>
		/// <para>
		/// Disposes of this <b>IpcReader</b>, allowing it to be deleted without
		/// creating a memory leak.
		/// </para><para>
		/// If a read is in progress, releasing the resources is left to the reading
		/// thread once it finishes.
		/// </para>
		/// </summary>
		public void Dispose()
		{
			System.Threading.Monitor.Enter(_disposeLockHandle);
			try
			{
				if (_isDisposed)
				{
					return;
				}

				_isDisposed = true;
				// Wakes an Initialise still waiting for the writer. It then sees _isDisposed and
				// throws IpcConnectionClosedException.
				_readerInitWaitHandle.Set();
				// Wakes a Read blocked in WaitAny. Closing the event right after can make that
				// wait throw ObjectDisposedException, which Read reports as a closed connection.
				_connectionClosedEvent.Set();
				_connectionClosedEvent.Close();

				// If a Read is running, cleanup is left to that Read's finally block so the view
				// is not unmapped while it copies.
				if (!_readerIsActive)
				{
					cleanup();
				}
			}
			finally
			{
				System.Threading.Monitor.Exit(_disposeLockHandle);
			}
		}
	}
}
