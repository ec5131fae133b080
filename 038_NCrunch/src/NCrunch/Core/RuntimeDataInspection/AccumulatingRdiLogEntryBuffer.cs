/*
 * Gives a cursor over log entries read from a rolling set of files. Every entry fetched so far is
 * kept in a list, so the caller can step back with MoveToPrevious and forward again without
 * rereading. TryMoveToNext fetches from the reader only when the index is on the last buffered
 * entry, and switches to the next file when the current one yields nothing. TryReadLogEntryValue
 * decodes a typed value directly from the reader's current position, apart from the buffered
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Text;

using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.TestRuntime.RuntimeDataInspection;

namespace nCrunch.Core.RuntimeDataInspection
{
    public partial class AccumulatingRdiLogEntryBuffer
    {
        /// <summary>
        /// -1 is the position before the first entry, where CurrentEntry cannot be read until
        /// TryMoveToNext succeeds.
        /// </summary>
        private int _currentBufferIndex = -1;
        private readonly RollingLogReader _reader;
        private readonly List<RdiDataValueEntry> _buffer;
        private bool _readerIsAtEndOfData;

        public AccumulatingRdiLogEntryBuffer(RollingLogReader reader)
        {
            _reader = reader;
            _buffer = new List<RdiDataValueEntry>();
        }
        
        public RdiDataValueEntry CurrentEntry => _buffer[_currentBufferIndex];

        /// <summary>
        /// True only when no buffered entry lies ahead (including an empty list at -1) and the
        /// reader has run out, so entries already buffered can still be visited.
        /// </summary>
        public bool IsEndOfLog => _currentBufferIndex >= _buffer.Count-1 && _readerIsAtEndOfData;

        private void FetchNextValue()
        {
            if (_readerIsAtEndOfData)
                return;

            var nextValue = TryReadCurrentEntryFromStream();
            
            // A missing entry or one flagged as null is treated as the end of the current file.
            if (nextValue != null && nextValue.Value.IsNull == false)
            {
                _buffer.Add(nextValue.Value);
                return;
            }

            if (_reader.TryMoveToNextFile())
            {
                // Retries in the new file; each recursion level consumes one file, so depth grows
                // with the count of consecutive files yielding nothing.
                FetchNextValue();
            }
            else
            {
                _readerIsAtEndOfData = true;
            }
        }

        public bool TryMoveToNext()
        {
            // After MoveToPrevious the index is behind the end, so moving forward reuses the list
            // without fetching.
            if (_currentBufferIndex == _buffer.Count - 1)
                FetchNextValue();

            // For example, with two entries buffered and index 1, a failed fetch marks end of
            // data, so this returns false with the index unchanged.
            if (IsEndOfLog)
                return false;

            _currentBufferIndex++;
            return true;
        }

        public void MoveToPrevious()
        {
            // Index 0 may step back to -1, the position before the first entry.
            if (_currentBufferIndex < 0)
                throw new Exception("Log buffer is empty");

            _currentBufferIndex--;
        }

        public object TryReadLogEntryValue(RdiDataReferenceDataType dataType)
        {
            switch (dataType)
            {
                case RdiDataReferenceDataType.BOOL:
                    // Each case consumes exactly the width of its type from the reader, and
                    // BitConverter decodes in the machine's byte order.
                    return _reader.TryReadData(1)[0] == 1;

                case RdiDataReferenceDataType.CHAR:
                    return BitConverter.ToChar(_reader.TryReadData(2), 0);

                case RdiDataReferenceDataType.SBYTE:
                    return (sbyte) _reader.TryReadData(1)[0];

                case RdiDataReferenceDataType.BYTE:
                    return _reader.TryReadData(1)[0];

                case RdiDataReferenceDataType.SHORT:
                    return BitConverter.ToInt16(_reader.TryReadData(2), 0);

                case RdiDataReferenceDataType.USHORT:
                    return BitConverter.ToUInt16(_reader.TryReadData(2), 0);

                case RdiDataReferenceDataType.INT:
                    return BitConverter.ToInt32(_reader.TryReadData(4), 0);

                case RdiDataReferenceDataType.UINT:
                    return BitConverter.ToUInt32(_reader.TryReadData(4), 0);

                case RdiDataReferenceDataType.LONG:
                    return BitConverter.ToInt64(_reader.TryReadData(8), 0);

                case RdiDataReferenceDataType.ULONG:
                    return BitConverter.ToUInt64(_reader.TryReadData(8), 0);

                case RdiDataReferenceDataType.SINGLE:
                    return BitConverter.ToSingle(_reader.TryReadData(4), 0);

                case RdiDataReferenceDataType.DOUBLE:
                    return BitConverter.ToDouble(_reader.TryReadData(8), 0);

                case RdiDataReferenceDataType.STRING:
                    var stringLength = BitConverter.ToInt32(_reader.TryReadData(4), 0);

                    // Otherwise the length counts UTF-16 characters, so 5 characters read 10
                    // bytes.
                    if (stringLength == int.MaxValue) // Null value
                        return null;

                    var stringData = _reader.TryReadData(stringLength*2);

                    return Encoding.Unicode.GetString(stringData);

                default:
                    throw new Exception("Unknown data type " + dataType);
            }
        }
    }
}
