/*
 * Hands out space in a log spread over numbered memory-mapped files, moving to a new file when the
 * shared write state puts the next record in another container. Writers call AllocateRecord under
 * a lock shared by every set, fill the returned memory, then call CommitRecord. CommitRecord
 * writes the record's trailing length and ends that writer's count, and Dispose waits for the
 * count to reach zero.
 */
using System;
using System.Diagnostics;
using System.Threading;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;
// ReSharper disable InconsistentlySynchronizedField

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	[DebuggerStepThrough]
	public partial class RollingMemoryMappedFileSet : IDisposable
	{
		private static readonly object _lockHandle = new object();

		private unsafe RdiRollingFileSetState* _state;

		private PersistentMemoryMappedFile _file;
		private string _path;
		private int _activeWriters;
		private uint _containerFileNumber;
		private RdiStorageState _storageState;
		private uint _fileSize;

		public unsafe RdiFilePointer Position
		{
			get => _state->WritePosition;
			set => _state->WritePosition = value;
		}

		public unsafe delegate RdiScopeTableEntry* GetScopeTableEntryDelegate();

		public unsafe AllocatedRecord AllocateRecord(uint size)
		{
			var recordDataSize = RdiStructureSizes.GetFullPackagedRecordSize(size);
			RdiFilePointer position;

			// A disposed set returns an empty AllocatedRecord, and no writer is counted for it.
			lock (_lockHandle)
			{
				if (_file == null)
				{
					return new AllocatedRecord();
				}

				Interlocked.Increment(ref _activeWriters);
				try
				{
					position = allocateSpaceInLog(recordDataSize);

					// Rolling waits until this writer is the only active one, so records still
					// being filled in the old file are committed before that file is closed.
					if (position.ContainerFileNumber != _containerFileNumber)
					{
						rollToNextFile(position.ContainerFileNumber);
					}
				}
				catch (Exception e)
				{
					Interlocked.Decrement(ref _activeWriters);
					throw new Exception("Allocation exception when trying to allocate size " + size + ": " + e);
				}

				var allocatedRecord = new AllocatedRecord
				{
					PositionInMemory = _file.GetPointer((int)position.IndexInFile),
					PositionInFile = position,
					Size = size
				};

				return allocatedRecord;
			}
		}

		public unsafe void CommitRecord(AllocatedRecord record)
		{
			var fullRecordSize = RdiStructureSizes.GetFullPackagedRecordSize(record.Size);
			var flagPosition = record.PositionInMemory + record.Size;

			// Records of 254 bytes or more end in a 4-byte full size followed by a 255 marker
			// byte; shorter ones end in one byte holding the full size. For example, size 10
			// writes 11 at offset 10, and size 300 writes 305 at offset 300 and 255 at offset 304.
			if (fullRecordSize >= 255)
			{
				*((int*)flagPosition) = (int)fullRecordSize;
				flagPosition[4] = 255;
			}
			else
			{
				*flagPosition = (byte)fullRecordSize;
			}

			Interlocked.Decrement(ref _activeWriters);
		}

		public delegate void WriteLogRecordDelegate(AllocatedRecord allocatedStructure);

		public void Dispose()
		{
			lock (_lockHandle)
			{
				// Every allocation must be committed, or this loop never ends.
				while (_activeWriters >= 1)
				{
					Win32.Sleep(1);
				}

				_file?.Dispose();
				_file = null;
			}
		}

		public unsafe uint BytesLeftInCurrentFile => _fileSize - _state->WritePosition.IndexInFile;
		public uint BaseFileMaxSize => _fileSize;

		private void rollToNextFile(uint containerFileNumber)
		{
			var newFilePath = _path + containerFileNumber + ".bin";

			while (_activeWriters > 1)
			{
				Win32.Sleep(1);
			}
			
			if (_file != null)
			{
				_file.Dispose();
			}

			// Each new file adds its full size to the shared bytes-in-use total.
			_storageState.IncrementTotalBytesInUse(_fileSize);

			_file = new PersistentMemoryMappedFile(newFilePath, _fileSize);

			_containerFileNumber = containerFileNumber;
		}
	}
}
