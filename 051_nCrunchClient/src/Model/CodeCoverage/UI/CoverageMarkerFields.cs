/*
 * Carries the per-line summary data that drives a marker's colors: test counts by current or
 * out-of-date result, execution-time figures, the scope ids where the line starts and ends, and a
 * brace color. Matches compares every stored value, and Serialize and Deserialize read and write
 * the same values in one fixed order.
 */
using System;
using nCrunch.Common.Serialization;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;

namespace nCrunch.Client.Model.CodeCoverage.UI
{
    [Serializable]
    public class CoverageMarkerFields : ISelfSerializable
    {
        public int NumberOfCurrentFailingTests;
		public int NumberOfOutOfDateFailingTests;
		public int NumberOfCurrentPassingTests;
		public int NumberOfOutOfDatePassingTests;
		
		/// <summary>
		/// RelevantExecutionTimeInMilliseconds is the value CoverageMarker passes to its secondary
		/// color calculator.
		/// </summary>
		public uint AverageExecutionTimeInMilliseconds;
        public uint TotalExecutionTimeInMilliseconds;
        public uint MaxExecutionTimeInMilliseconds;
        public uint RelevantExecutionTimeInMilliseconds;

        public RdiScopeDurableId StartingScope;
        public RdiScopeDurableId EndingScope;
        public LightweightColor ScopeCloseBraceColor;

        /// <summary>
        /// Sums all four counts; for example, 2 current failing, 1 out-of-date failing, 0
        /// out-of-date passing and 3 current passing give 6.
        /// </summary>
        public int TotalCoveringTests => NumberOfCurrentFailingTests + NumberOfOutOfDateFailingTests + NumberOfCurrentPassingTests + NumberOfOutOfDatePassingTests;

		/// <summary>
		/// Returns false at the first difference among the times, the counts, the brace color and
		/// the two scope ids, using Equals for the scope ids.
		/// </summary>
		public bool Matches(CoverageMarkerFields other)
        {
            if (TotalExecutionTimeInMilliseconds != other.TotalExecutionTimeInMilliseconds)
            {
                return false;
            }

            if (AverageExecutionTimeInMilliseconds != other.AverageExecutionTimeInMilliseconds)
            {
                return false;
            }

            if (MaxExecutionTimeInMilliseconds != other.MaxExecutionTimeInMilliseconds)
            {
                return false;
            }

            if (RelevantExecutionTimeInMilliseconds != other.RelevantExecutionTimeInMilliseconds)
            {
                return false;
            }

            if (NumberOfCurrentFailingTests != other.NumberOfCurrentFailingTests)
            {
                return false;
            }

            if (NumberOfCurrentPassingTests != other.NumberOfCurrentPassingTests)
            {
                return false;
            }

            if (NumberOfOutOfDateFailingTests != other.NumberOfOutOfDateFailingTests)
            {
                return false;
            }

            if (NumberOfOutOfDatePassingTests != other.NumberOfOutOfDatePassingTests)
            {
                return false;
            }

            if (ScopeCloseBraceColor != other.ScopeCloseBraceColor)
            {
                return false;
            }

            if (!StartingScope.Equals(other.StartingScope))
            {
                return false;
            }

            if (!EndingScope.Equals(other.EndingScope))
            {
                return false;
            }

            return true;
		}

        /// <summary>
        /// The order is counts, times, brace color and then scopes, and Deserialize depends on it.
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

            context.Writer.Write(ScopeCloseBraceColor.ToArgb());

            StartingScope.Serialize(context);
            EndingScope.Serialize(context);
        }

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

            ScopeCloseBraceColor = new LightweightColor(context.Reader.ReadInt32());

            // Each scope id gets a new instance before filling, so the deserialized object holds
            // no scope ids shared with earlier ones.
            StartingScope = new RdiScopeDurableId();
            StartingScope.Deserialize(context);

            EndingScope = new RdiScopeDurableId();
            EndingScope.Deserialize(context);
        }
    }
}
