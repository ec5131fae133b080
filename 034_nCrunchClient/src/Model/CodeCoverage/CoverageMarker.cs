/*
 * Holds the display state for one coverage marker on one document line: colours, covering test ids
 * packed with execution times, tests entering the line and exceptions raised there. It serialises
 * itself field by field, so Serialize and Deserialize must keep the same order. Colour and
 * secondary colour are computed lazily from the Fields counts and then cached. The tooltip is
 * built once from covering tests looked up through MarkerSet, which is not serialised and must be
 * set before tooltip or test lookups.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.MSILReader;
using nCrunch.Common.Serialization;
using nCrunch.Core;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model.CodeCoverage
{
	/// <summary>
	/// Lists types that Serialize passes through the serializer for this marker's fields.
	/// </summary>
	[RequiresTypeForSerialization(typeof(CoverageMarkerFields))]
	[RequiresTypeForSerialization(typeof(InlineException[]))]
	[RequiresTypeForSerialization(typeof(SecondaryMarkerColorCalculator))]
	[RequiresTypeForSerialization(typeof(SimplifiedTest[]))]
	public class CoverageMarker : ISelfSerializable
	{
		public CoverageMarkerFields Fields = new CoverageMarkerFields();
		public LightweightColor MarkerColorFailingCoverage;
		public LightweightColor MarkerColorPassingCoverage;
		public LightweightColor MarkerColorNoCoverage;
		public SecondaryMarkerColorCalculator SecondaryColorCalculator;
		public bool IncludeExecutionTimes;
		/// <summary>
		/// Cached colour; LightweightColor.Empty means not yet computed, so the Color getter
		/// recalculates it.
		/// </summary>
		private LightweightColor color;
		/// <summary>
		/// Cached secondary colour, with the same Empty-means-uncomputed rule as color.
		/// </summary>
		private LightweightColor secondaryColor;
		public int LineNumber;
		public FilePath DocumentFilePath;
		/// <summary>
		/// Each entry packs a test's numeric id in the low 32 bits and its execution time in
		/// milliseconds in the high 32 bits, as GetCoveringTests decodes them.
		/// </summary>
		public IList<ulong> CoveringTestNumericIdsWithExecutionTimes;
		public SimplifiedTest[] EnteringTests;
		public InlineException[] CoveringExceptions;
		/// <summary>
		/// The tooltip cache and MarkerSet are not written by Serialize; after deserialising, the
		/// tooltip is rebuilt on demand and MarkerSet must be attached again.
		/// </summary>
		[NonSerialized]
		private string toolTip;
		[NonSerialized]
		public nCrunch.Client.Model.ModelEvents.CoverageMarkerSet MarkerSet;

		public static readonly CoverageMarker[] EmptyArray = new CoverageMarker[0];

		public void Serialize(SerializationContext context)
		{
			context.Serializer.SerializeKnownType<CoverageMarkerFields>(context, Fields, false, false);
			// Colours are written as ARGB ints and read back through the LightweightColor int
			// constructor.
			context.Writer.Write(MarkerColorFailingCoverage.ToArgb());
			context.Writer.Write(MarkerColorPassingCoverage.ToArgb());
			context.Writer.Write(MarkerColorNoCoverage.ToArgb());
			context.Serializer.SerializeKnownType<SecondaryMarkerColorCalculator>(context, SecondaryColorCalculator, false, false);
			context.Writer.Write(IncludeExecutionTimes);
			// Cached colours are written too, so a computed or assigned colour survives a round
			// trip, while Empty stays Empty and is recalculated later.
			context.Writer.Write(color.ToArgb());
			context.Writer.Write(secondaryColor.ToArgb());
			context.Writer.Write(LineNumber);
			context.Serializer.SerializeKnownType<FilePath>(context, DocumentFilePath, true, false);
			// Ids are prefixed with an Int32 count, which ReadNumericIds reads first; the list
			// must be non-null here.
			context.Writer.Write(CoveringTestNumericIdsWithExecutionTimes.Count);
			for (int i = 0; i < CoveringTestNumericIdsWithExecutionTimes.Count; i++)
			{
				context.Writer.Write(CoveringTestNumericIdsWithExecutionTimes[i]);
			}
			context.Serializer.Serialize(context, EnteringTests, typeof(SimplifiedTest[]), false, false);
			context.Serializer.Serialize(context, CoveringExceptions, typeof(InlineException[]), false, false);
		}

		public void Deserialize(DeserializationContext context)
		{
			// Reads must follow exactly the order of writes in Serialize, or every later field is
			// misread.
			Fields = context.Serializer.DeserializeKnownType<CoverageMarkerFields>(context, false, false);
			MarkerColorFailingCoverage = new LightweightColor(context.Reader.ReadInt32());
			MarkerColorPassingCoverage = new LightweightColor(context.Reader.ReadInt32());
			MarkerColorNoCoverage = new LightweightColor(context.Reader.ReadInt32());
			SecondaryColorCalculator = context.Serializer.DeserializeKnownType<SecondaryMarkerColorCalculator>(context, false, false);
			IncludeExecutionTimes = context.Reader.ReadBoolean();
			color = new LightweightColor(context.Reader.ReadInt32());
			secondaryColor = new LightweightColor(context.Reader.ReadInt32());
			LineNumber = context.Reader.ReadInt32();
			DocumentFilePath = context.Serializer.DeserializeKnownType<FilePath>(context, true, false);
			CoveringTestNumericIdsWithExecutionTimes = ReadNumericIds(context);
			EnteringTests = context.Serializer.DeserializeKnownType<SimplifiedTest[]>(context, false, false);
			CoveringExceptions = context.Serializer.DeserializeKnownType<InlineException[]>(context, false, false);
		}

		private static IList<ulong> ReadNumericIds(DeserializationContext context)
		{
			// Reads the count, then that many UInt64 values, and returns them as a fixed-size
			// array.
			int num = context.Reader.ReadInt32();
			ulong[] array = new ulong[num];
			for (int i = 0; i < num; i++)
			{
				array[i] = context.Reader.ReadUInt64();
			}
			return array;
		}

		public CommandContext CreateCommandContext(Point positionOnScreen)
		{
			// The context carries the marker, the screen position, the relevant tests and the
			// covering exceptions. Its adjective is picked by the a.mv result on EnteringTests.
			return new CommandContext().WithObject(this).WithObject(positionOnScreen).WithObjects(GetRelevantTests().Select((SimplifiedTestWithExecutionTime x) => x.Test)
				.ToArray())
				.WithObjects(CoveringExceptions)
				.WithAdjective(a.mv(EnteringTests) ? ag.po(-211884891) : ag.po(-211884874));
		}

		public LightweightColor Color
		{
			get
			{
				// Computed once and cached; setting Empty through the setter forces recalculation
				// on the next read.
				if (color == LightweightColor.Empty)
				{
					color = CalculateColor();
				}
				return color;
			}
			set
			{
				color = value;
			}
		}

		private LightweightColor CalculateColor()
		{
			// Precedence runs current failures, out-of-date failures (faded), out-of-date passes
			// (faded), current passes, then the no-coverage colour. For example, 0 current
			// failing, 1 out-of-date failing and 5 current passing give the faded failing colour.
			if (Fields.NumberOfCurrentFailingTests > 0)
			{
				return MarkerColorFailingCoverage;
			}
			if (Fields.NumberOfOutOfDateFailingTests > 0)
			{
				return MarkerColorFailingCoverage.Fade();
			}
			if (Fields.NumberOfOutOfDatePassingTests > 0)
			{
				return MarkerColorPassingCoverage.Fade();
			}
			if (Fields.NumberOfCurrentPassingTests > 0)
			{
				return MarkerColorPassingCoverage;
			}
			return MarkerColorNoCoverage;
		}

		public LightweightColor SecondaryColor
		{
			get
			{
				// Without a calculator the value stays Empty and this check runs again on each
				// read. The calculator takes the primary Color, so reading this also resolves
				// Color.
				if (secondaryColor == LightweightColor.Empty && SecondaryColorCalculator != null)
				{
					secondaryColor = SecondaryColorCalculator.CalculateSecondaryMarkerColor(Color, Fields.RelevantExecutionTimeInMilliseconds);
				}
				return secondaryColor;
			}
			set
			{
				secondaryColor = value;
			}
		}

		private IList<SimplifiedTestWithExecutionTime> GetCoveringTests()
		{
			List<SimplifiedTestWithExecutionTime> list = new List<SimplifiedTestWithExecutionTime>();
			foreach (ulong result in CoveringTestNumericIdsWithExecutionTimes)
			{
				SimplifiedTest value = default(SimplifiedTest);
				// The low 32 bits are the lookup id and ids missing from the marker set are
				// skipped. For example, 0x0000006400000007 looks up test 7 with an execution time
				// of 100 ms.
				if (MarkerSet.CoveringTestsByNumericId.TryGetValue((uint)result, out value))
				{
					list.Add(new SimplifiedTestWithExecutionTime(value, (uint)(result >> 32)));
				}
			}
			return list;
		}

		public IList<SimplifiedTestWithExecutionTime> GetRelevantTests()
		{
			// Entering tests, when present, take priority over covering tests and are wrapped
			// without a time argument.
			return ((EnteringTests.Length == 0) ? GetCoveringTests() : EnteringTests.Select((SimplifiedTest x) => new SimplifiedTestWithExecutionTime(x))).ToArray();
		}

		public string ToolTip
		{
			get
			{
				// Built once and cached with a suffix appended; even a null from BuildToolTip gets
				// the suffix, so the cache is non-null afterwards.
				return toolTip ?? (toolTip = BuildToolTip() + ag.po(-211884716));
			}
			set
			{
				toolTip = value;
			}
		}

		private string BuildToolTip()
		{
			// Entering tests, when a.mv holds for them, are described instead of any covering
			// data.
			if (a.mv(EnteringTests))
			{
				return DescribeEnteringTests();
			}
			IList<SimplifiedTestWithExecutionTime> list = GetCoveringTests();
			if (!list.Any())
			{
				// A fixed message is returned when no covering test resolves through MarkerSet.
				return ag.po(-211884769);
			}
			string text = default(string);
			if (a.mv(CoveringExceptions))
			{
				// Only the first exception is detailed. Level 0 and deeper levels are worded
				// differently, and a plural suffix is added when the level exceeds 1.
				InlineException inlineException = CoveringExceptions.First();
				string obj = string.Format(ag.po(-211884747), TruncateMessage(inlineException.Message), (inlineException.Level == 0) ? (ag.po(-211884574) + string.Format(ag.po(-211884643), inlineException.TestName.ShortTestName)) : (inlineException.Level + string.Format(ag.po(-211884592), (inlineException.Level > 1) ? ag.po(-211884566) : string.Empty, inlineException.TestName.ShortTestName)));
				if (CoveringExceptions.Length > 1)
				{
					// Counts the remaining exceptions: 3 exceptions report 2 more, with the plural
					// suffix since 3 > 2.
					obj += string.Format(ag.po(-211884665), CoveringExceptions.Length - 1, (CoveringExceptions.Length > 2) ? ag.po(-211884566) : string.Empty);
				}
				if (IncludeExecutionTimes)
				{
					obj = AppendExecutionTimes(obj);
				}
				return AppendUntimedTestsNote(obj);
			}
			text = null;
			// Branch order matters: all single-test fixtures first, then any test with a status
			// above Successful (counting Broken and Failed), then all theories. A list matching
			// none of these returns null.
			if (list.All((SimplifiedTestWithExecutionTime x) => x.Test.FixtureType == FixtureClassification.SingleTest))
			{
				text = string.Format(ag.po(-211884634), list.Count, (list.Count > 1) ? ag.po(-211884566) : string.Empty);
			}
			else if (list.Any((SimplifiedTestWithExecutionTime x) => x.ExecutionStatus > ExecutionStatus.Successful))
			{
				int num = list.Count((SimplifiedTestWithExecutionTime x) => x.ExecutionStatus == ExecutionStatus.Broken);
				int num2 = list.Count((SimplifiedTestWithExecutionTime x) => x.ExecutionStatus == ExecutionStatus.Failed);
				text = string.Format(ag.po(-211885445), num, (num > 1) ? ag.po(-211884566) : string.Empty, num2, (num2 > 1) ? ag.po(-211884566) : string.Empty);
			}
			else if (list.All((SimplifiedTestWithExecutionTime x) => x.Test.FixtureType == FixtureClassification.Theory))
			{
				int num3 = list.Count((SimplifiedTestWithExecutionTime x) => x.Test.FixtureType == FixtureClassification.Theory);
				text = string.Format(ag.po(-211885512), num3, (num3 > 1) ? ag.po(-211884566) : string.Empty);
			}
			if (text != null)
			{
				if (IncludeExecutionTimes)
				{
					text = AppendExecutionTimes(text);
				}
				text = AppendUntimedTestsNote(text);
			}
			return text;
		}

		private string DescribeEnteringTests()
		{
			if (EnteringTests.Length != 1)
			{
				return EnteringTests.Length + ag.po(-211885417);
			}
			if (EnteringTests[0].IsIgnored)
			{
				return ag.po(-211885347) + EnteringTests[0].DisplayName;
			}
			return ag.po(-211885322) + EnteringTests[0].DisplayName;
		}

		private string AppendExecutionTimes(string obj)
		{
			// With exactly one covering entry only the total is shown; otherwise average, total
			// and max come from Fields.
			if (CoveringTestNumericIdsWithExecutionTimes.Count == 1)
			{
				obj = obj + ag.po(-211885385) + FormatExecutionTime(Fields.TotalExecutionTimeInMilliseconds);
			}
			else
			{
				obj = obj + ag.po(-211885231) + FormatExecutionTime(Fields.AverageExecutionTimeInMilliseconds) + ag.po(-211885204) + FormatExecutionTime(Fields.TotalExecutionTimeInMilliseconds) + ag.po(-211885254) + FormatExecutionTime(Fields.MaxExecutionTimeInMilliseconds);
			}
			return obj;
		}

		private string FormatExecutionTime(uint obj)
		{
			// Widened to long to use the separated-number formatter, then a fixed suffix is
			// appended.
			return ((long)obj).FormatAsSeparatedString() + ag.po(-211881088);
		}

		private string AppendUntimedTestsNote(string obj)
		{
			// Adds a note when any covering test has zero recorded time, meaning a zero high word
			// in its packed id.
			if (GetCoveringTests().Any((SimplifiedTestWithExecutionTime x) => x.ExecutionTimeInMilliseconds == 0))
			{
				obj += ag.po(-211885096);
			}
			return obj;
		}

		private string TruncateMessage(string obj)
		{
			// Caps exception messages at 1000 characters.
			if (obj.Length <= 1000)
			{
				return obj;
			}
			return obj.Substring(0, 1000);
		}

		private static bool ListsMatch(IList<SimplifiedTest> first, IList<SimplifiedTest> second)
		{
			// Order-sensitive: the counts must be equal and each pair must match at the same
			// index.
			if (second.Count != first.Count)
			{
				return false;
			}
			for (int i = 0; i < first.Count; i++)
			{
				if (!second[i].Matches(first[i]))
				{
					return false;
				}
			}
			return true;
		}

		private static bool ListsMatch(IList<InlineException> first, IList<InlineException> second)
		{
			// Exactly one null is a mismatch, while two nulls match.
			if ((first == null) ^ (second == null))
			{
				return false;
			}
			if (first == null)
			{
				return true;
			}
			if (second.Count != first.Count)
			{
				return false;
			}
			for (int i = 0; i < first.Count; i++)
			{
				if (!second[i].Matches(first[i]))
				{
					return false;
				}
			}
			return true;
		}

		private static bool ListsMatch(IList<ulong> first, IList<ulong> second)
		{
			if ((first == null) ^ (second == null))
			{
				return false;
			}
			if (first == null)
			{
				return true;
			}
			if (second.Count != first.Count)
			{
				return false;
			}
			for (int i = 0; i < first.Count; i++)
			{
				if (second[i] != first[i])
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Compares only the execution-time flag and the test and exception content, not colours,
		/// line number or file path.
		/// </summary>
		public bool TestsAreMatching(CoverageMarker other)
		{
			if (IncludeExecutionTimes != other.IncludeExecutionTimes)
			{
				return false;
			}
			if (!ListsMatch(CoveringTestNumericIdsWithExecutionTimes, other.CoveringTestNumericIdsWithExecutionTimes))
			{
				return false;
			}
			if (!ListsMatch((IList<SimplifiedTest>)EnteringTests, (IList<SimplifiedTest>)other.EnteringTests))
			{
				return false;
			}
			if (!ListsMatch((IList<InlineException>)CoveringExceptions, (IList<InlineException>)other.CoveringExceptions))
			{
				return false;
			}
			return true;
		}
	}
}
