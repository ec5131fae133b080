/*
 * Walks bit-packed runtime data records stored across numbered log files that are loaded from a
 * cache, keeping a cursor made of a file number and a byte offset. Seek places the cursor.
 * TryToReadForwards returns the record at the cursor and moves past it, and TryToReadBackwards
 * returns the record ending at the cursor and moves to its start. Both cross into the neighbouring
 * file at a file boundary. Moving backwards relies on each record ending in a size byte, with
 * trailing zero bytes treated as unused space. Each record gets its own position from the cursor
 * at the moment it is decoded.
 */
using System;
using System.Collections.Generic;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core.Reporting;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Serialization;
using nCrunch.TestRuntime.RuntimeDataInspection.Records;

namespace nCrunch.TestRuntime.RuntimeDataInspection
{
    public class RollingLogReader
    {
        private readonly Dictionary<int, RdiComponentStructure> _structuresByComponentMappingId;

        private int _currentFileNumber;
        private int _currentFilePosition;
        private byte[] _currentFileData;
        /// <summary>
        /// Taken from the length of the first file loaded and never changed afterwards. It is
        /// passed to data point and control flow records.
        /// </summary>
        private int _dataFileSize;

        private readonly RdiFieldLimits _fieldLimits;
        private readonly RdiLogFileDataCache _fileDataCache;

        public RollingLogReader(RdiLogFileDataCache fileDataCache, RdiFilePointer startPosition, Dictionary<int, RdiComponentStructure> structuresByComponentMappingId, RdiFieldLimits fieldLimits)
        {
            _fieldLimits = fieldLimits;
            _structuresByComponentMappingId = structuresByComponentMappingId;
            _fileDataCache = fileDataCache;

            Seek(startPosition);
        }

        /// <summary>
        /// On failure (a negative number or a file the cache cannot supply) the cursor and loaded
        /// data are left unchanged. On success the cursor sits at offset 0 of the new file.
        /// </summary>
        private bool tryMoveToFile(int delta)
        {
            var targetFileNumber = _currentFileNumber + delta;

            if (targetFileNumber < 0)
                return false;

            var fileData = _fileDataCache.TryReadLogFileData(targetFileNumber);

            if (fileData == null)
                return false;

            _currentFileData = fileData;
            _currentFilePosition = 0;
            _currentFileNumber = targetFileNumber;

            if (_dataFileSize == 0)
                _dataFileSize = fileData.Length;
            return true;
        }

        public int CurrentFilePosition => _currentFilePosition;

        public void Seek(RdiFilePointer newPosition)
        {
            // File data is reloaded only when the file number changes or nothing is loaded yet; a
            // position in the same file just moves the offset.
            if (_currentFileNumber != (int)newPosition.ContainerFileNumber || _currentFileData == null)
            {
                _currentFileNumber = (int)newPosition.ContainerFileNumber;
                // A delta of 0 loads the file now named by _currentFileNumber.
                tryMoveToFile(0);
            }

            _currentFilePosition = (int)newPosition.IndexInFile;
        }

        /// <summary>
        /// Moves the offset without bounds checks, so the caller must stay within the current file.
        /// </summary>
        public void Skip(int bytesToSkip)
        {
            _currentFilePosition += bytesToSkip;
        }

        /// <summary>
        /// Trailing zero bytes are unused space. For example, in 100 bytes whose last nonzero byte
        /// is at index 97, the cursor becomes 98, just after the final record's size byte.
        /// </summary>
        private void seekEndOfLastRecordInFile()
        {
            for (var i = _currentFileData.Length - 1; i >= 0; i--)
            {
                if (_currentFileData[i] != 0)
                {
                    _currentFilePosition = i + 1;
                    return;
                }
            }
            // A file made only of zero bytes holds no records and is an error rather than an empty
            // result.
            throw new Exception("No records in log file");
        }

        public IBufferedRdiLogRecord TryToReadBackwards()
        {
            if (_currentFileData == null)
                return null;

            // At offset 0 the previous file is loaded, and reading continues from the end of its
            // last record.
            if (_currentFilePosition == 0)
            {
                if (!tryMoveToFile(-1))
                    return null;
                seekEndOfLastRecordInFile();
            }

            // The last byte of a record gives its length. 0x0C means 12 bytes. 0xFF means the true
            // length is the Int32 stored in the four bytes before it.
            var quickSizeCheckByte = _currentFileData[_currentFilePosition - 1];
            int rowSize;
            if (quickSizeCheckByte == 0xFF)
                rowSize = BitConverter.ToInt32(_currentFileData, _currentFilePosition - 5);
            else
                rowSize = quickSizeCheckByte;

            if (rowSize == 0)
                throw new Exception("Log file is corrupt.  Record exists with null size prior to position " + _currentFilePosition + " in file " + _currentFileNumber);

            // The cursor moves to the record's start, so the next backward read finds the size
            // byte of the record before it.
            _currentFilePosition -= rowSize;
            return readBufferedRecordFromCurrentPosition();
        }

        /// <summary>
        /// Decodes the record at the cursor without moving the cursor, and returns null at an
        /// EndOfFile record.
        /// </summary>
        public IBufferedRdiLogRecord PeekCurrentRecord()
        {
            return readBufferedRecordFromCurrentPosition();
        }

        public IBufferedRdiLogRecord TryToReadForwards()
        {
            if (_currentFileData == null)
                return null;

            // An offset at or past the end of the data moves reading to the start of the next
            // file.
            if (_currentFilePosition + 1 > _currentFileData.Length)
            {
                if (!tryMoveToFile(1))
                    return null;
            }

            var result = readBufferedRecordFromCurrentPosition();

            // A null result is an EndOfFile record: the rest of this file is skipped and reading
            // restarts at the next file.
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
        /// The first RecordTypeBitCount bits select the record kind. ScopeEnd is read with the same
        /// scope record type as the scope starts.
        /// </summary>
        private IBufferedRdiLogRecord readRecord(UnsafeBitUnpacker unpacker)
        {
            var recordType = (RdiDataLogRecordType)unpacker.UnpackBits(_fieldLimits.RecordTypeBitCount);
            switch (recordType)
            {
                case RdiDataLogRecordType.EndOfFile:
                    return null;
                case RdiDataLogRecordType.ScopeStart:
                case RdiDataLogRecordType.ShortScopeStart:
                    return new BufferedRdiScopeRecord(RdiScopeLogDataRecord.Read(unpacker, _fieldLimits, recordType), recordType, unpacker, _fieldLimits);
                case RdiDataLogRecordType.ScopeEnd:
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
        /// Pinning keeps the array from moving while the unpacker reads through a raw pointer.
        /// FilePosition is taken before the cursor is advanced, so it marks the record's start.
        /// </summary>
        unsafe private IBufferedRdiLogRecord readBufferedRecordFromCurrentPosition()
        {
            fixed (byte* currentFileData = _currentFileData)
            {
                var unpacker = new UnsafeBitUnpacker(currentFileData + _currentFilePosition);
                var record = readRecord(unpacker);
                if (record != null)
                    record.FilePosition = Position;
                return record;
            }
        }

        RdiFilePointer Position => new RdiFilePointer((uint)_currentFileNumber, (uint)_currentFilePosition);
    }
}
