/*
 * Holds a marker's test counts and execution times, compares two instances value by value, and
 * writes or reads them through the serialization context. Matches and the serialization pair each
 * cover all eight fields, so a new field must be added to all three methods to keep comparisons
 * and round trips complete.
 */
using System;
using nCrunch.Common.Serialization;

namespace nCrunch.Client.Model.CodeCoverage
{
    [Serializable]
    public class CoverageMarkerFields : ISelfSerializable
    {
        #region Public Fields

        /// <summary>
        /// Counts are signed ints while the times below are unsigned; Serialize and Deserialize
        /// rely on this split to choose ReadInt32 or ReadUInt32.
        /// </summary>
        public int NumberOfCurrentFailingTests;
        public int NumberOfOutOfDateFailingTests;

        public int NumberOfCurrentPassingTests;
        public int NumberOfOutOfDatePassingTests;

        public uint AverageExecutionTimeInMilliseconds;
        public uint TotalExecutionTimeInMilliseconds;

        public uint MaxExecutionTimeInMilliseconds;
        public uint RelevantExecutionTimeInMilliseconds;

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns true only when all eight fields are equal; other must not be null, since its
        /// fields are read without a check.
        /// </summary>
        public bool Matches(CoverageMarkerFields other)
        {
            if (TotalExecutionTimeInMilliseconds != other.TotalExecutionTimeInMilliseconds)
                return false;

            if (AverageExecutionTimeInMilliseconds != other.AverageExecutionTimeInMilliseconds)
                return false;

            if (MaxExecutionTimeInMilliseconds != other.MaxExecutionTimeInMilliseconds)
                return false;

            if (RelevantExecutionTimeInMilliseconds != other.RelevantExecutionTimeInMilliseconds)
                return false;

            if (NumberOfCurrentFailingTests != other.NumberOfCurrentFailingTests)
                return false;

            if (NumberOfCurrentPassingTests != other.NumberOfCurrentPassingTests)
                return false;

            if (NumberOfOutOfDateFailingTests != other.NumberOfOutOfDateFailingTests)
                return false;

            if (NumberOfOutOfDatePassingTests != other.NumberOfOutOfDatePassingTests)
                return false;

            return true;
        }

        /// <summary>
        /// Order is four counts then four times, with average before total; Deserialize reads the
        /// same sequence, so reordering either side alone shifts every later value.
        /// </summary>
        public void Serialize(SerializationContext context)
        {
            context.Writer.Write(NumberOfCurrentFailingTests);
            context.Writer.Write(NumberOfOutOfDateFailingTests);
            context.Writer.Write(NumberOfCurrentPassingTests);
            context.Writer.Write(NumberOfOutOfDatePassingTests);
            context.Writer.Write(AverageExecutionTimeInMilliseconds);
            context.Writer.Write(TotalExecutionTimeInMilliseconds);
            context.Writer.Write(MaxExecutionTimeInMilliseconds);
            context.Writer.Write(RelevantExecutionTimeInMilliseconds);
        }

        /// <summary>
        /// Overwrites every field of this instance from the stream, so nothing from its earlier
        /// state survives.
        /// </summary>
        public void Deserialize(DeserializationContext context)
        {
            NumberOfCurrentFailingTests = context.Reader.ReadInt32();
            NumberOfOutOfDateFailingTests = context.Reader.ReadInt32();
            NumberOfCurrentPassingTests = context.Reader.ReadInt32();
            NumberOfOutOfDatePassingTests = context.Reader.ReadInt32();
            AverageExecutionTimeInMilliseconds = context.Reader.ReadUInt32();
            TotalExecutionTimeInMilliseconds = context.Reader.ReadUInt32();
            MaxExecutionTimeInMilliseconds = context.Reader.ReadUInt32();
            RelevantExecutionTimeInMilliseconds = context.Reader.ReadUInt32();
        }

        #endregion
    }
}
