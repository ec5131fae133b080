/*
 * Writes variable-size log records into a series of memory-mapped files, moving to a new numbered
 * file when an allocation lands in a different container file. A writer calls AllocateRecord,
 * fills the returned memory, then calls CommitRecord, which writes the trailing size marker and
 * releases the active-writer count. That count lets rolling and disposal wait until writers have
 * committed before the mapped file is closed. The allocation lock is static, so all instances
 * serialize allocation against each other.
 */
using System;
using System.Diagnostics;
using System.Threading;
using nCrunch.TestRuntime.RuntimeDataInspection.Records;

namespace nCrunch.TestRuntime.RuntimeDataInspection
{
    [DebuggerStepThrough]
    public partial class RollingMemoryMappedFileSet: IDisposable
    {
        public unsafe delegate RdiScopeTableEntry* GetScopeTableEntryDelegate();

        public delegate void WriteLogRecordDelegate(AllocatedRecord allocatedStructure);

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
            get { return _state->WritePosition;}
            set { _state->WritePosition = value; }
        }

        public unsafe AllocatedRecord AllocateRecord(uint size)
        {
            var fullPackagedRecordSize = RdiStructureSizes.GetFullPackagedRecordSize(size);

            lock (_lockHandle)
            {
                // After disposal a default record is returned, with a null memory pointer.
                if (_file == null)
                    return default(AllocatedRecord);
                Interlocked.Increment(ref _activeWriters);

                RdiFilePointer filePosition;
                try
                {
                    filePosition = allocateSpaceInLog(fullPackagedRecordSize);
                    if (filePosition.ContainerFileNumber != _containerFileNumber)
                        rollToNextFile(filePosition.ContainerFileNumber);
                }
                catch (Exception e)
                {
                    // The writer count is undone here because no CommitRecord will follow a failed
                    // allocation.
                    Interlocked.Decrement(ref _activeWriters);
                    throw  new Exception("Allocation exception when trying to allocate size " + size + ": " + e);
                }

                var allocatedRecord = new AllocatedRecord
                                      {
                                          PositionInMemory = _file.GetPointer((int) filePosition.IndexInFile),
                                          PositionInFile = filePosition,
                                          Size = size
                                      };

                return allocatedRecord;
            }
        }

        /// <summary>
        /// The trailer follows the data: packaged sizes under 0xFF take one byte, otherwise four
        /// length bytes then 0xFF; for size 300 the packaged size is 305, stored as an int followed
        /// by 0xFF.
        /// </summary>
        public unsafe void CommitRecord(AllocatedRecord record)
        {
            var fullPackagedRecordSize = RdiStructureSizes.GetFullPackagedRecordSize(record.Size);

            var eventTerminator = record.PositionInMemory + record.Size;
            if (fullPackagedRecordSize >= 0xFF)
            {
                *((int*) (eventTerminator)) = (int) fullPackagedRecordSize;
                eventTerminator[4] = 0xFF;
            }
            else
                *eventTerminator = (byte) fullPackagedRecordSize;

            Interlocked.Decrement(ref _activeWriters);
        }

        public void Dispose()
        {
            lock (_lockHandle)
            {
                // Waits for every allocated record to be committed; a record that is never
                // committed keeps this loop spinning.
                while (_activeWriters >= 1)
                    Win32.Sleep(1);
                _file?.Dispose();
                _file = null;
            }
        }

        public unsafe uint BytesLeftInCurrentFile => _fileSize - _state->WritePosition.IndexInFile;

        public uint BaseFileMaxSize => _fileSize;

        private void rollToNextFile(uint containerFileNumber)
        {
            var path = _path + containerFileNumber + ".bin";

            // The check is greater than one because the allocating caller has already counted
            // itself.
            while (_activeWriters > 1)
                Win32.Sleep(1);
            _file?.Dispose();
            // The full file size is added to the shared byte total when each new file is created.
            _storageState.IncrementTotalBytesInUse(_fileSize);
            _file = new PersistentMemoryMappedFile(path, _fileSize);
            _containerFileNumber = containerFileNumber;
        }
    }
}
