/*
 * Shares storage accounting across processes through a 24-byte named shared memory block holding
 * three 64-bit values: total bytes in use at offset 0, a storage limit at 8 and reserved disk
 * space at 16. The controlling process builds it from a storage path and master process id and
 * publishes the resulting id in an environment variable, which child processes read through the
 * parameterless constructor to open the same block.
 */
using System;
using System.Diagnostics;

namespace nCrunch.TestRuntime.RuntimeDataInspection
{
    [DebuggerStepThrough]
    public class RdiStorageState
    {
        public static readonly string StorageStateIdEnvironmentVariableName = "NCrunch.RdiStorageStateId";
        private static readonly string _storageStateName = "NCrunchStorageState_";
        private RuntimeSharedMemory _storageState;
        private readonly string _storageStateId;

        /// <summary>
        /// The block name comes from a hash of the path and master process id, so the same pair
        /// always maps to the same block; a missing master id throws.
        /// </summary>
        public RdiStorageState(string rootStoragePath)
        {
            var nCrunchMasterProcessId = Environment.GetEnvironmentVariable("NCrunch.MasterProcessId");
            if (nCrunchMasterProcessId == null)
                throw new Exception("NCrunch.MasterProcessId must be set to the PID of the controlling process");

            var hash = new FNV64(2166136261);
            hash.AddToHash(rootStoragePath);
            hash.AddToHash(nCrunchMasterProcessId);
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
                throw new Exception("Cannot resolve RDI storage state ID");
            _storageState = new RuntimeSharedMemory(_storageStateName + _storageStateId, 24);
        }

        /// <summary>
        /// The running total is read and added to with interlocked operations so concurrent updates
        /// through the shared block are not lost; the limit fields use plain reads and writes.
        /// </summary>
        public long TotalBytesInUse => _storageState.InterlockedReadInt64(0);

        public void IncrementTotalBytesInUse(long value)
        {
            _storageState.InterlockedIncrementInt64(0, value);
        }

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
