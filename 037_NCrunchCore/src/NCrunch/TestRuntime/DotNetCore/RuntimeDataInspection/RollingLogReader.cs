/*
 * Walks the records of a sequence of numbered log data files obtained from a cache, reading
 * forwards or backwards from a file pointer made of file number and byte offset. One file's bytes
 * are held at a time along with the current offset, and moving past either end loads the
 * neighbouring file number. Each record is decoded with a bit unpacker whose leading bits give the
 * record type, then wrapped in a buffered record stamped with the pointer where it starts.
 * Backward reads depend on each record ending in its own size, so the reader can step from a
 * record's end to its start.
 */
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;
using System;
using System.Collections.Generic;

#pragma warning disable 649

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
    public unsafe class RollingLogReader
    {
        private Dictionary<int, RdiComponentStructure> _structuresByComponentMappingId;

        // From the file we can't assume how many times the log file has wrapped over itself, hence the 'ContainerFileNumber'
        private int _currentFileNumber;
        private byte[] _currentFileData;
        /// <summary>
        /// Length of the first file loaded; it is handed to data point and control flow records and
        /// is not updated when later files load.
        /// </summary>
        private int _dataFileSize;

        // The position is just a byte count from the beginning of the log file
        private int _currentFilePosition;

        private RdiFieldLimits _fieldLimits;

        private RdiLogFileDataCache _fileDataCache;

        public RollingLogReader(RdiLogFileDataCache fileDataCache, RdiFilePointer startPosition, Dictionary<int, RdiComponentStructure> structuresByComponentMappingId, RdiFieldLimits fieldLimits)
        {
            _fieldLimits = fieldLimits;
            _structuresByComponentMappingId = structuresByComponentMappingId;
            _fileDataCache = fileDataCache;
            
            Seek(startPosition);
        }

        /// <summary>
        /// Loads the file at the current number plus delta. On a negative number or no data from
        /// the cache, nothing changes and false is returned; on success the offset restarts at 0.
        /// </summary>
        private bool tryMoveToFile(int delta)
        {
            var containerFileNumberIndex = _currentFileNumber + delta;
            if (containerFileNumberIndex < 0)
                return false;

            var data = _fileDataCache.TryReadLogFileData(containerFileNumberIndex);
            if (data == null)
                return false;

            _currentFileData = data;
            _currentFilePosition = 0;
            _currentFileNumber = containerFileNumberIndex;

            if (_dataFileSize == 0)
                _dataFileSize = data.Length;

            return true;
        }

        public int CurrentFilePosition => _currentFilePosition;

        public void Seek(RdiFilePointer newPosition)
        {
            // File data is loaded when none is held yet or the file number changes; seeking
            // within the same file just moves the offset.
            if (_currentFileData == null || _currentFileNumber != (int)newPosition.ContainerFileNumber)
            {
                // The number is stored first so tryMoveToFile(0) requests exactly this file; if
                // the cache has no data for it, the bytes held before, or null, remain.
                _currentFileNumber = (int)newPosition.ContainerFileNumber;
                tryMoveToFile(0);
            }

            _currentFilePosition = (int)newPosition.IndexInFile;
        }

        /// <summary>
        /// Moves only the offset; no other file is loaded until a forward read finds the offset at
        /// or past the end.
        /// </summary>
        public void Skip(int bytesToSkip)
        {
            _currentFilePosition += bytesToSkip;
        }

        /// <summary>
        /// Trailing zero bytes are padding, so the offset lands just after the last non-zero byte,
        /// which is the final record's size byte. A file of all zeros throws.
        /// </summary>
        private void seekEndOfLastRecordInFile()
        {
            // Working backwards we find the last byte NOT 0
            for (var i = _currentFileData.Length - 1; i >= 0; i--)
            {
                if (_currentFileData[i] != 0)
                {
                    _currentFilePosition = i + 1;
                    return;
                }
            }

            throw new Exception("No records in log file");
        }

        /// <summary>
        /// Returns the record ending at the current offset and leaves the offset at that record's
        /// start, so repeated calls walk back one record at a time. E.g. offset 120 with a size
        /// byte of 20 at 119 decodes the record at 100 and leaves the offset at 100. At offset 0 it
        /// first moves to the end of the previous file, and returns null if there is none.
        /// </summary>
        public IBufferedRdiLogRecord TryToReadBackwards()
        {
            if (_currentFileData == null)
                return null;

            if (_currentFilePosition == 0)
            {
                if (!tryMoveToFile(-1))
                    return null;
                seekEndOfLastRecordInFile();
            }

            const int sizeByteIndicatesBackwardsIfLastSeekDontMakeSense = 0xff;

            int recordSize;
            var recordSizeByte = _currentFileData[_currentFilePosition - 1];
            // A size byte of 0xff means the real size is the 32-bit value in the four bytes before
            // it.
            if (recordSizeByte == sizeByteIndicatesBackwardsIfLastSeekDontMakeSense)
                recordSize = BitConverter.ToInt32(_currentFileData, _currentFilePosition - 5);
            else recordSize = recordSizeByte;

            // A zero size would leave the offset where it is and return the same position on every
            // call, so it is treated as corruption.
            if (recordSize == 0)
                throw new Exception("Log file is corrupt.  Record exists with null size prior to position " + _currentFilePosition + " in file " + _currentFileNumber);

            _currentFilePosition -= recordSize;
            return readBufferedRecordFromCurrentPosition();
        }

        /// <summary>
        /// Decodes at the current offset without moving; returns null when the type there is Empty.
        /// </summary>
        public IBufferedRdiLogRecord PeekCurrentRecord()
        {
            return readBufferedRecordFromCurrentPosition();
        }

        /// <summary>
        /// Returns the record at the current offset and moves past it by its RecordSize. An offset
        /// at or past the end, or an Empty record, means this file is done, so the next file is
        /// loaded and reading restarts at its offset 0; null comes back when no next file exists.
        /// </summary>
        public IBufferedRdiLogRecord TryToReadForwards()
        {
            if (_currentFileData == null)
                return null;

            if (_currentFilePosition + 1 > _currentFileData.Length)
            {
                if (!tryMoveToFile(1))
                    return null;
            }

            var result = readBufferedRecordFromCurrentPosition();
            if (result == null)
            {
                if (!tryMoveToFile(1))
                    return null;
                return TryToReadForwards();
            }

            _currentFilePosition += result.RecordSize;
            return result;
        }

        /// <summary>
        /// The first RecordTypeBitCount bits select the record type; the same unpacker then reads
        /// that type's fields. Empty yields null and an unrecognised type throws.
        /// </summary>
        private IBufferedRdiLogRecord readRecord(UnsafeBitUnpacker unpacker)
        {
            var recordType = (RdiDataLogRecordType)unpacker.UnpackBits(_fieldLimits.RecordTypeBitCount);
            switch (recordType)
            {
                case RdiDataLogRecordType.Empty:
                    return null;

                case RdiDataLogRecordType.OuterScopeEntry:
                case RdiDataLogRecordType.InnerScopeEntry:
                case RdiDataLogRecordType.OuterScopeExit:
                    return new BufferedRdiScopeRecord(RdiScopeLogDataRecord.Read(unpacker, _fieldLimits, recordType), recordType, unpacker, _fieldLimits);

                case RdiDataLogRecordType.DataPoint:
                    return new BufferedRdiDataPointRecord(RdiDataPointLogDataRecord.Read(unpacker, _fieldLimits), unpacker, _structuresByComponentMappingId, _fileDataCache, _dataFileSize);

                case RdiDataLogRecordType.ScopeDataLimitExceeded:
                    return new BufferedRdiScopeDataLimitExceededRecord(RdiScopeLogDataLimitExceededRecord.Read(unpacker), unpacker);

                case RdiDataLogRecordType.ControlFlowLine:
                    return new BufferedRdiControlFlowLineRecord(RdiControlFlowLineRecord.Read(unpacker, _fieldLimits), unpacker, _dataFileSize);

                case RdiDataLogRecordType.StateMachinePaused:
                    return new BufferedRdiStateMachinePausedRecord(RdiStateMachinePausedRecord.Read(unpacker, _fieldLimits), unpacker);

                case RdiDataLogRecordType.StateMachineResumed:
                    return new BufferedRdiStateMachineResumedRecord(RdiStateMachineResumedRecord.Read(unpacker, _fieldLimits), unpacker);

                case RdiDataLogRecordType.Diagnostic:
                    return new BufferedRdiDiagnosticRecord(RdiDiagnosticRecord.Read(unpacker, _fieldLimits), unpacker);

                default:
                    throw new Exception("Unknown record type: " + recordType);
            }
        }

        /// <summary>
        /// The byte array is pinned only while the unpacker reads through a pointer to the current
        /// offset.
        /// </summary>
        private IBufferedRdiLogRecord readBufferedRecordFromCurrentPosition()
        {
            fixed (byte* recordData = _currentFileData)
            {
                var unpacker = new UnsafeBitUnpacker(recordData + _currentFilePosition);
                    
                var result = readRecord(unpacker);

                // The stamped position is the record's start, since the offset hasn't moved yet.
                if (result != null)
                    result.FilePosition = Position;

                return result;
            }
        }

        private RdiFilePointer Position => new RdiFilePointer((uint)_currentFileNumber, (uint)_currentFilePosition);
    }
}
