/*
 * Wraps a RollingLogReader so that forward and backward reads return only records written by one
 * interprocess thread, consuming records from other threads. The target thread is taken from the
 * record under the cursor at construction or after Seek. SwitchToMatchingRecord can also set it to
 * the thread of the first record that passes a filter.
 */
using nCrunch.TestRuntime.RuntimeDataInspection;
using nCrunch.TestRuntime.RuntimeDataInspection.Records;

namespace nCrunch.Core.RuntimeDataInspection
{
    public class ThreadFilteredRdiLogReader
    {
        private readonly RollingLogReader _reader;


        /// <summary>
        /// Stays 0 when the reader has no current record at construction.
        /// </summary>
        private long _targetInterprocessThreadId;

        public ThreadFilteredRdiLogReader(RollingLogReader reader)
        {
            _reader = reader;

            var currentRecord = _reader.PeekCurrentRecord();
            if (currentRecord != null)
                _targetInterprocessThreadId = currentRecord.InterprocessThreadId;
        }

        /// <summary>
        /// Reads until a record from the target thread appears or the reader returns null at the
        /// end of the log. Skipped records are consumed.
        /// </summary>
        private IBufferedRdiLogRecord tryPerformFilteredRead(System.Func<IBufferedRdiLogRecord> readerFunc)
        {
            IBufferedRdiLogRecord record;

            do
            {
                record = readerFunc();
            } while (record != null && record.InterprocessThreadId != _targetInterprocessThreadId);

            return record;
        }

        public IBufferedRdiLogRecord TryMoveToNext()
        {
            return tryPerformFilteredRead(() => _reader.TryToReadForwards());
        }

        public IBufferedRdiLogRecord TryMoveToPrevious()
        {
            return tryPerformFilteredRead(() => _reader.TryToReadBackwards());
        }

        /// <summary>
        /// Switches the filter to whichever thread wrote the record under the reader's cursor.
        /// </summary>
        public void AcquireThreadFromCurrentRecord()
        {
            var currentRecord = _reader.PeekCurrentRecord();
            _targetInterprocessThreadId = currentRecord.InterprocessThreadId;
        }

        public void Seek(RdiFilePointer newPosition)
        {
            _reader.Seek(newPosition);
            AcquireThreadFromCurrentRecord();
        }

        /// <summary>
        /// Scans forwards only, consuming non-matching records of any thread. The first match's
        /// thread becomes the target for later filtered reads, and null is returned if no record
        /// matches.
        /// </summary>
        public IBufferedRdiLogRecord SwitchToMatchingRecord(System.Func<IBufferedRdiLogRecord, bool> filter)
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
