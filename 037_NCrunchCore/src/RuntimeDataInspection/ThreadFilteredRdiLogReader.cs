/*
 * Wraps a RollingLogReader so that forward and backward moves return only records from one
 * interprocess thread. That target thread is first taken from the record under the reader at
 * construction, and it stays 0 if there is none. Seek, AcquireThreadFromCurrentRecord and
 * SwitchToMatchingRecord can change it later. Records from other threads are read and passed over,
 * so the underlying reader's position still moves past them.
 */
using System;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.Core.RuntimeDataInspection
{
    public class ThreadFilteredRdiLogReader
    {
        private long _targetInterprocessThreadId;

        private RollingLogReader _reader;

        public ThreadFilteredRdiLogReader(RollingLogReader reader)
        {
            _reader = reader;

            var firstRecord = _reader.PeekCurrentRecord();

            if (firstRecord != null)
            {
                _targetInterprocessThreadId = firstRecord.InterprocessThreadId;
            }
        }

        /// <summary>
        /// Keeps calling the given read until a record on the target thread appears or the reader
        /// returns null at the end of the log.
        /// </summary>
        private IBufferedRdiLogRecord tryPerformFilteredRead(Func<IBufferedRdiLogRecord> readerFunc)
        {
            IBufferedRdiLogRecord record;

            do
            {
                record = readerFunc();
            } while (record != null && record.InterprocessThreadId != _targetInterprocessThreadId);
            
            return record;
        }

        public IBufferedRdiLogRecord TryMoveToNext() =>
            tryPerformFilteredRead(() => _reader.TryToReadForwards());

        public IBufferedRdiLogRecord TryMoveToPrevious() =>
            tryPerformFilteredRead(() => _reader.TryToReadBackwards());

        /// <summary>
        /// The reader must be positioned on a record, because the thread id is read from it without
        /// a null check.
        /// </summary>
        public void AcquireThreadFromCurrentRecord()
        {
            IBufferedRdiLogRecord currentRecord = _reader.PeekCurrentRecord();
            _targetInterprocessThreadId = currentRecord.InterprocessThreadId;
        }

        public void Seek(RdiFilePointer newPosition)
        {
            _reader.Seek(newPosition);
            // After a seek the target thread becomes that of the record at the new position, so
            // later moves follow that thread.
            AcquireThreadFromCurrentRecord();
        }

        /// <summary>
        /// Reads forward with no thread filter, and the first record the filter accepts sets the
        /// new target thread. If none matches, the result is null, the target is unchanged and the
        /// reader has read to the end.
        /// </summary>
        public IBufferedRdiLogRecord SwitchToMatchingRecord(Func<IBufferedRdiLogRecord, bool> filter)
        {
            IBufferedRdiLogRecord record;

            while ((record = _reader.TryToReadForwards()) != null)
            {
                if (filter(record))
                {
                    _targetInterprocessThreadId = record.InterprocessThreadId;
                    return record;
                }
            }

            return null;
        }
    }
}
