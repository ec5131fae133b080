/*
 * Shares storage accounting across processes through a 24-byte named block. It holds the bytes in
 * use at offset 0, updated with interlocked operations, the storage limit at offset 8 and the
 * reserved disk space at offset 16. The controlling process builds it from the root storage path
 * and publishes its id with SetEnvironmentVariable. Processes that inherit that variable use the
 * parameterless constructor to open the same block.
 */
using System;
using System.Diagnostics;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	[DebuggerStepThrough]
	public class RdiStorageState
	{
		public static readonly string StorageStateIdEnvironmentVariableName = "NCrunch.RdiStorageStateId";
		private static readonly string _storageStateName = "NCrunchStorageState_";

		private RuntimeSharedMemory _storageState;
		private readonly string _storageStateId;

		public RdiStorageState(string rootStoragePath)
		{
			var masterProcessId = Environment.GetEnvironmentVariable("NCrunch.MasterProcessId");
			if (masterProcessId == null)
			{
				throw new Exception("NCrunch.MasterProcessId must be set to the PID of the controlling process");
			}

			// The id is a hash of the root path and the master process id, so the same path under
			// the same master process maps the same block.
			var hash = new FNV64(2166136261);
			hash.AddToHash(rootStoragePath);
			hash.AddToHash(masterProcessId);
			_storageStateId = hash.Value.ToString();
			
			_storageState = new RuntimeSharedMemory(_storageStateName + _storageStateId, 24);
		}

		public void SetEnvironmentVariable()
		{
			Environment.SetEnvironmentVariable(StorageStateIdEnvironmentVariableName, _storageStateId);
		}

		public RdiStorageState()
		{
			_storageStateId = Environment.GetEnvironmentVariable(StorageStateIdEnvironmentVariableName);

			if (_storageStateId == null)
			{
				throw new Exception("Cannot resolve RDI storage state ID");
			}

			_storageState = new RuntimeSharedMemory(_storageStateName + _storageStateId, 24);
		}

		public long TotalBytesInUse => _storageState.InterlockedReadInt64(0);

		public void IncrementTotalBytesInUse(long value)
		{
			_storageState.InterlockedIncrementInt64(0, value);
		}

		/// <summary>
		/// When both limits are zero or negative, no limit is enforced.
		/// </summary>
		public bool EnforceLimits => StorageLimitInBytes > 0 || ReservedDiskSpaceInBytes > 0;

		public long StorageLimitInBytes
		{
			get { return _storageState.ReadInt64(8); }
			set { _storageState.WriteInt64(8, value); }
		}

		public long ReservedDiskSpaceInBytes
		{
			get { return _storageState.ReadInt64(16); }
			set { _storageState.WriteInt64(16, value); }
		}
	}
}
