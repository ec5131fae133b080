using System;
using System.Threading;

namespace nCrunch.TestRuntime.RuntimeDataInspection
{
    public partial class RollingMemoryMappedFileSet
    {
        /// <summary>
        /// The state lives in memory shared by every process of the session. Container files are
        /// named path + number + ".bin" and numbered from 1; a fresh state starts in file 1.
        /// </summary>
        public unsafe RollingMemoryMappedFileSet(string path, RdiRollingFileSetState* state, RdiStorageState storageState)
        {
            _path = path;
            _state = state;
            _storageState = storageState;
            _fileSize = state->BaseFileMaxSize;

            lock (_lockHandle)
            {
                if (state->WritePosition.IsNull)
                {
                    state->WritePosition = new RdiFilePointer(1, 0);
                    rollToNextFile(1);
                }
                else
                {
                    _containerFileNumber = state->WritePosition.ContainerFileNumber;
                    _file = new PersistentMemoryMappedFile(_path + _containerFileNumber + ".bin", _fileSize);
                }
            }
        }

        /// <summary>
        /// Moves the shared write position past the record with a compare-and-swap, so writers in
        /// other processes never get the same space. A record that does not fit in the rest of the
        /// current file starts the next file.
        /// </summary>
        private unsafe RdiFilePointer allocateSpaceInLog(uint size)
        {
            if (size > _fileSize)
                throw new Exception("Record of " + size + " bytes does not fit in a log file of " + _fileSize + " bytes");

            var sharedPosition = (long*) &_state->WritePosition;
            while (true)
            {
                var current = Interlocked.Read(ref *sharedPosition);
                var position = *(RdiFilePointer*) &current;

                if (position.IndexInFile + size > _fileSize)
                    position = new RdiFilePointer(position.ContainerFileNumber + 1, 0);

                var next = new RdiFilePointer(position.ContainerFileNumber, position.IndexInFile + size);
                if (Interlocked.CompareExchange(ref *sharedPosition, *(long*) &next, current) == current)
                    return position;
            }
        }
    }
}
