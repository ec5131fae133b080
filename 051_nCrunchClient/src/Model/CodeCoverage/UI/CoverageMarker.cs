/*
 * Holds the coverage state of one source line: counts of covering tests by result, cached marker
 * colors, packed test ids with execution times, and the tests or exceptions tied to the line. Its
 * main color is worked out lazily from those counts, and its secondary color is in turn derived
 * from the main color. Covering tests are stored only as numeric ids and are resolved through the
 * owning CoverageMarkerSet's lookup, so MarkerSet must be assigned before any test is resolved.
 * Markers are written field by field with a boolean flag in front of each optional array. They can
 * be compared for equal non-field data and re-indexed when a document's lines move.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.Core;
using nCrunch.Core.ChangeTracking;

namespace nCrunch.Client.Model.CodeCoverage.UI
{
    /// <summary>
    /// Each type listed here is written through SerializeKnownType in Serialize.
    /// </summary>
    [RequiresTypeForSerialization(typeof(InlineException[]))]
    [RequiresTypeForSerialization(typeof(SimplifiedTest[]))]
    [RequiresTypeForSerialization(typeof(SecondaryMarkerColorCalculator))]
    [RequiresTypeForSerialization(typeof(CoverageMarkerFields))]
    public class CoverageMarker : ISelfSerializable
    {
        public static readonly CoverageMarker[] EmptyArray = new CoverageMarker[0];
        public static readonly SimplifiedTest[] EmptyTestArray = new SimplifiedTest[0];
        public static readonly InlineException[] EmptyCoveringExcepions = new InlineException[0];

        /// <summary>
        /// Starts as a fresh instance, so a new marker reports zero tests of every kind and
        /// therefore falls back to MarkerColorNoCoverage.
        /// </summary>
        public CoverageMarkerFields Fields = new CoverageMarkerFields();

        /// <summary>
        /// The three palette colors are picked between by getColorBasedOnTestCounts; the
        /// out-of-date cases use a faded form of the failing or passing color.
        /// </summary>
        public LightweightColor MarkerColorFailingCoverage;
        public LightweightColor MarkerColorPassingCoverage;
        public LightweightColor MarkerColorNoCoverage;
        /// <summary>
        /// May be null, in which case SecondaryColor stays Empty.
        /// </summary>
        public SecondaryMarkerColorCalculator SecondaryColorCalculator;
        public bool IncludeExecutionTimes;

        /// <summary>
        /// Cache for Color; LightweightColor.Empty means "not yet computed", so a getter call fills
        /// it on first read.
        /// </summary>
        private LightweightColor _color;
        private LightweightColor _secondaryColor;

        /// <summary>
        /// One-based; CompleteMarkerReplacementDelta stores the marker at index LineNumber - 1.
        /// </summary>
        public int LineNumber;
		/// <summary>
		/// Number of leading entries of CoveringTestNumericIdsWithExecutionTimes that
		/// resolveCoveringTests reads.
		/// </summary>
		public int TestCount;
        /// <summary>
        /// Each value packs a test id in the low 32 bits and an execution time in the high 32 bits;
        /// for example, 250 ms for test 7 is (250UL &lt;&lt; 32) | 7.
        /// </summary>
        public ulong[] CoveringTestNumericIdsWithExecutionTimes;

		/// <summary>
		/// When non-empty, these replace the covering tests as the relevant tests and switch the
		/// command adjective to "starting".
		/// </summary>
		public SimplifiedTest[] EnteringTests;
		public InlineException[] CoveringExceptions;

		/// <summary>
		/// Not serialized, so after deserialization it must be set again before covering tests can
		/// be resolved.
		/// </summary>
		[NonSerialized]
        public CoverageMarkerSet MarkerSet;

        /// <summary>
        /// The write order here must match Deserialize exactly, since the reader relies on position
        /// alone. The cached colors are written too, so an Empty cache is still Empty after a round
        /// trip and gets recomputed on first read.
        /// </summary>
        public void Serialize(SerializationContext context)
        {
            context.Serializer.SerializeKnownType<CoverageMarkerFields>(context, Fields);
            context.Writer.Write(MarkerColorFailingCoverage.ToArgb());
            context.Writer.Write(MarkerColorPassingCoverage.ToArgb());
            context.Writer.Write(MarkerColorNoCoverage.ToArgb());
            context.Serializer.SerializeKnownType<SecondaryMarkerColorCalculator>(context, SecondaryColorCalculator);
            context.Writer.Write(IncludeExecutionTimes);
            context.Writer.Write(_color.ToArgb());
            context.Writer.Write(_secondaryColor.ToArgb());
            context.Writer.Write(LineNumber);
            context.Writer.Write(TestCount);
            // The length is written before the values so Deserialize knows how many ulongs to read
            // back.
            context.Writer.Write(CoveringTestNumericIdsWithExecutionTimes.Length);
            context.Writer.Write(CoveringTestNumericIdsWithExecutionTimes);

            if (EnteringTests != null && EnteringTests.Length > 0)
            {
                context.Writer.Write(true);
                context.Serializer.SerializeKnownType<SimplifiedTest[]>(context, EnteringTests);
            }
            else
            {
                context.Writer.Write(false);
            }

            if (CoveringExceptions != null && CoveringExceptions.Length > 0)
            {
                context.Writer.Write(true);
                context.Serializer.SerializeKnownType<InlineException[]>(context, CoveringExceptions);
            }
            else
            {
                context.Writer.Write(false);
            }
        }

        /// <summary>
        /// Absent optional arrays come back as the shared empty arrays, not null, so a null array
        /// becomes an empty one after a round trip.
        /// </summary>
        public void Deserialize(DeserializationContext context)
        {
            Fields = context.Serializer.DeserializeKnownType<CoverageMarkerFields>(context);
            MarkerColorFailingCoverage = new LightweightColor(context.Reader.ReadInt32());
            MarkerColorPassingCoverage = new LightweightColor(context.Reader.ReadInt32());
            MarkerColorNoCoverage = new LightweightColor(context.Reader.ReadInt32());
            SecondaryColorCalculator = context.Serializer.DeserializeKnownType<SecondaryMarkerColorCalculator>(context);
            IncludeExecutionTimes = context.Reader.ReadBoolean();
            _color = new LightweightColor(context.Reader.ReadInt32());
            _secondaryColor = new LightweightColor(context.Reader.ReadInt32());
            LineNumber = context.Reader.ReadInt32();
            TestCount = context.Reader.ReadInt32();
            CoveringTestNumericIdsWithExecutionTimes = context.Reader.ReadULongArray(context.Reader.ReadInt32());

            var hasEnteringTests = context.Reader.ReadBoolean();
            if (hasEnteringTests)
            {
                EnteringTests = context.Serializer.DeserializeKnownType<SimplifiedTest[]>(context);
            }
            else
            {
                EnteringTests = EmptyTestArray;
            }

            var hasCoveringExceptions = context.Reader.ReadBoolean();
            if (hasCoveringExceptions)
            {
                CoveringExceptions = context.Serializer.DeserializeKnownType<InlineException[]>(context);
            }
            else
            {
                CoveringExceptions = EmptyCoveringExcepions;
            }
        }

        /// <summary>
        /// Builds a command context from the marker itself, the clicked document line, the screen
        /// position, the relevant tests and the covering exceptions.
        /// </summary>
        public CommandContext CreateCommandContext(Point positionOnScreen, int lineNumber, FilePath documentFilePath)
        {
            return new CommandContext()
                .WithObject(this)
                .WithObject(new SelectedDocumentLine(documentFilePath, lineNumber))
                .WithObject(positionOnScreen)
                .WithObjects(GetRelevantTests().Select(t => t.Test).ToArray())
                .WithObjects(CoveringExceptions)
                .WithAdjective(EnteringTests.Any() ? "starting" : "covering");
        }

        public LightweightColor Color
        {
            get
            {
                // Empty doubles as the "not computed" marker, so a color equal to Empty is
                // recomputed on every read.
                if (_color == LightweightColor.Empty)
                {
                    _color = getColorBasedOnTestCounts();
                }

                return _color;
            }
            set { _color = value; }
        }

        /// <summary>
        /// The checks run in priority order: current failures, then out-of-date failures, then
        /// out-of-date passes, then current passes. For example, 0 current failing, 0 out-of-date
        /// failing, 1 out-of-date passing and 3 current passing gives the faded passing color, not
        /// the plain one.
        /// </summary>
        private LightweightColor getColorBasedOnTestCounts()
        {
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
                // Reads Color, so this also forces the main color to be computed first.
                if (_secondaryColor == LightweightColor.Empty && SecondaryColorCalculator != null)
                {
                    _secondaryColor = SecondaryColorCalculator.CalculateSecondaryMarkerColor(Color, Fields.RelevantExecutionTimeInMilliseconds);
                }

                return _secondaryColor;
            }
            set { _secondaryColor = value; }
        }

        /// <summary>
        /// Only ids present in MarkerSet.CoveringTestsByNumericId are returned; unknown ids are
        /// silently skipped. For example, the packed value (250UL &lt;&lt; 32) | 7 resolves test 7
        /// with 250 ms.
        /// </summary>
        private IList<SimplifiedTestWithExecutionTime> resolveCoveringTests()
        {
            var list = new List<SimplifiedTestWithExecutionTime>();
            for (var i = 0; i < TestCount; i++)
            {
                var id = CoveringTestNumericIdsWithExecutionTimes[i];
                if (MarkerSet.CoveringTestsByNumericId.TryGetValue((uint)id, out var foundTest))
                {
                    list.Add(new SimplifiedTestWithExecutionTime(foundTest, (uint)(id >> 32)));
                }
            }

            return list;
        }

        /// <summary>
        /// A null EnteringTests yields an empty array. A non-empty one yields those tests with no
        /// execution time, and otherwise the covering tests resolved from the packed ids are
        /// returned.
        /// </summary>
        public IList<SimplifiedTestWithExecutionTime> GetRelevantTests()
        {
            if (EnteringTests == null)
            {
                return Empty<SimplifiedTestWithExecutionTime>.Array;
            }

            var relevantTests = EnteringTests.Length > 0 ? EnteringTests.Select(t => new SimplifiedTestWithExecutionTime(t)) : resolveCoveringTests();

            return relevantTests.ToArray();
        }

        private string formatExecutionTime(uint executionTimeInMilliseconds)
        {
            // The time is widened to long for the formatting helper, and "ms" is appended.
            return ((long)executionTimeInMilliseconds).FormatAsSeparatedString() + "ms";
        }

        private string extendIfAnyResultsAreNotCurrent(string text)
        {
            // Checks only covering tests resolved from the packed ids, not EnteringTests.
            var outOfDate = resolveCoveringTests().Any(t => t.Test.IsOutOfDate);
            if (outOfDate)
            {
                text += "\n(Results are out of date)";
            }

            return text;
        }

        private string ensureExceptionMessageIsShort(string message)
        {
            // Keeps the first 1000 characters; a 1500-character message becomes 1000 characters.
            if (message.Length > 1000)
            {
                return message.Substring(0, 1000);
            }

            return message;
        }

        /// <summary>
        /// The comparison depends on order: the lists must have equal length, and each pair at the
        /// same index must satisfy Matches.
        /// </summary>
        private static bool compareTestLists(IList<SimplifiedTest> first, IList<SimplifiedTest> second)
        {
            if (second.Count != first.Count)
            {
                return false;
            }

            for (var i = 0; i < first.Count; i++)
            {
                if (!second[i].Matches(first[i]))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool compareExceptionLists(IList<InlineException> first, IList<InlineException> second)
        {
            // Two nulls count as equal; exactly one null counts as different.
            if ((first == null) != (second == null))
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

            for (var i = 0; i < first.Count; i++)
            {
                if (!second[i].Matches(first[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares the raw packed values, so the same test ids with different execution times make
        /// the lists differ.
        /// </summary>
        private static bool compareLists(ulong[] first, ulong[] second)
        {
            if ((first == null) != (second == null))
            {
                return false;
            }
            if (first == null)
            {
                return true;
            }

            if (second.Length != first.Length)
            {
                return false;
            }

            for (var i = 0; i < first.Length; i ++)
            {
                if (second[i] != first[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares the execution-time flag, the packed ids, the entering tests and the exceptions.
        /// Fields, colors and LineNumber are not part of this check.
        /// </summary>
        public bool ComplexDataIsMatching(CoverageMarker other)
        {
            if (IncludeExecutionTimes != other.IncludeExecutionTimes)
            {
                return false;
            }

            if (!compareLists(CoveringTestNumericIdsWithExecutionTimes, other.CoveringTestNumericIdsWithExecutionTimes))
            {
                return false;
            }

            if (!compareTestLists(EnteringTests, other.EnteringTests))
            {
                return false;
            }

            if (!compareExceptionLists(CoveringExceptions, other.CoveringExceptions))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Produces an array of map.ToSize slots in which each marker sits at its updated line.
        /// Markers mapped to a negative or out-of-range line are dropped, and slots nothing maps to
        /// stay null. For example, three markers with 0→0, 1→-1 and 2→1 and ToSize 2 give [m0, m2].
        /// If two old lines map to one new line, the later one wins.
        /// </summary>
        public static CoverageMarker[] MapMarkersToLatestLinePositionsUsingSingleMap(CoverageMarker[] markers, DocumentLineMap map)
        {
            var newSize = map.ToSize;

            var mappedMarkers = new CoverageMarker[newSize];

            for (var i = 0; i < markers.Length; i++)
            {
                var lineIndex = map.GetUpdatedLineForLine(i);
                if (lineIndex >= 0 && lineIndex < newSize)
                {
                    mappedMarkers[lineIndex] = markers[i];
                }
            }

            return mappedMarkers;
        }
    }
}
