/*
 * Round-trips values through the binary serializer and checks that they come back equal. The
 * values are identity types, a performance tracker's activity tree, arrays of unusual rank and
 * range, runtime data inspection values and a coverage element index. RoundTrip builds a
 * serializer for the static type argument and reads back with the same instance. Two tests check
 * the buffer stream on its own: writing past an empty backing array and seeking back from the end.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using nCrunch.Common;
using nCrunch.Common.Buffering;
using nCrunch.Common.IO;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Common.Serialization;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core.RuntimeDataInspection;
using Xunit;
using IntElementIndex = nCrunch.Tests.Compiler.CilRewritingTests.IntElementIndex;

namespace nCrunch.Tests.Common
{
    public class SerializationTests
    {
        /// <summary>
        /// The serializer is built for T, the static type, and one instance both writes and reads.
        /// </summary>
        private static T RoundTrip<T>(T value)
        {
            var serializer = new BinarySerializer(typeof(T));
            return serializer.Deserialize<T>(serializer.GetSerializedData(value));
        }

        [Fact]
        public void SelfSerializingIdentitiesSurviveARoundTrip()
        {
            var testName = new TestName.Factory(new ComponentUniqueName(@"P\P.csproj")).CreateTestName("Ns.F", "T", null, "x64");

            // Each copy is a new instance, so equality here requires these identity types to
            // compare by value.
            Assert.Equal(testName, RoundTrip(testName));
            Assert.Equal(FilePath.FromAbsolutePath(@"C:\a\b.cs"), RoundTrip(FilePath.FromAbsolutePath(@"C:\a\b.cs")));
            Assert.Equal(DirectoryPath.FromAbsolutePath(@"C:\a"), RoundTrip(DirectoryPath.FromAbsolutePath(@"C:\a")));
            Assert.Equal(new Hash("content", Encoding.UTF8), RoundTrip(new Hash("content", Encoding.UTF8)));
        }

        [Fact]
        public void PerfTrackerKeepsItsActivityTree()
        {
            var tracker = new PerfTracker();
            // Compile runs inside Build, and Run tests is started and stopped at the top, so the
            // root gets two children.
            tracker.TrackActivity("Build", () => tracker.TrackActivity("Compile", () => { }));
            tracker.StartTrackingActivity("Run tests");
            tracker.StopTrackingActivity("Run tests");

            var copy = RoundTrip(tracker).RootActivity;

            // The copy keeps the children's order and names.
            Assert.Equal(new[] { "Build", "Run tests" }, copy.Children.ConvertAll(a => a.Name));
            Assert.Equal("Compile", copy.Children[0].Children[0].Name);
            // The child's parent must be the very copy of the root, so references inside one graph
            // are restored to the same instance.
            Assert.Same(copy, copy.Children[0].Parent);
        }

        [Fact]
        public void ArraysKeepTheirValuesAndRank()
        {
            // 4000000000 is above int.MaxValue, so a signed read would change it; new int[2, 0] is
            // two-dimensional with no elements; the trailing string checks the reader stays in
            // step after both arrays.
            var copy = RoundTrip(Tuple.Create(new uint[] { 1, 4000000000 }, new int[2, 0], "after"));

            Assert.Equal(new uint[] { 1, 4000000000 }, copy.Item1);
            // Rank must survive even when the array has no elements.
            Assert.Equal(2, copy.Item2.Rank);
            Assert.Empty(copy.Item2);
            Assert.Equal("after", copy.Item3);
        }

        [Fact]
        public void AnRdiGuidValueKeepsAllItsBytes()
        {
            // A random GUID, so a value that lost or reordered bytes would almost surely compare
            // unequal.
            var guid = Guid.NewGuid();

            Assert.Equal(guid, RoundTrip(new RdiDataPointValue { DataType = RdiDataReferenceDataType.Guid, Value = guid, Name = "id" }).Value);
        }

        [Fact]
        public void RdiMethodCallsAndUnreachedDataPointsSurviveARoundTrip()
        {
            // Assert.Equal compares boxed values here, so the value must come back as a uint: a
            // boxed int 7 would not equal 7u.
            Assert.Equal(7u, RoundTrip(new RdiDataPointValue { DataType = RdiDataReferenceDataType.Ref, Value = 7u, Name = "Call()" }).Value);
            // A point with no value must keep its NotSet data type.
            Assert.Equal(RdiDataReferenceDataType.NotSet, RoundTrip(new RdiDataPointValue { DataType = RdiDataReferenceDataType.NotSet, Name = "x" }).DataType);
        }

        [Fact]
        public void StreamOverAnEmptyArrayAcceptsWrites()
        {
            // A zero-length backing array must still grow to take a write.
            var stream = new BufferStream(new byte[0]);
            stream.WriteByte(1);

            Assert.Equal(new byte[] { 1 }, stream.ToArray());
        }

        [Fact]
        public void ASeekFromTheEndWithANegativeOffsetLandsBeforeTheEnd()
        {
            var stream = new BufferStream(new byte[] { 1, 2, 3, 4 });

            // Seek returns the new position: length 4 minus 1 is 3, and the byte read there is the
            // last one, 4.
            Assert.Equal(3, stream.Seek(-1, System.IO.SeekOrigin.End));
            Assert.Equal(4, stream.ReadByte());
        }

        [Fact]
        public void AnRdiElementIndexKeepsItsElementsByMarkerAfterARoundTrip()
        {
            // Three elements over three lines: 1 and 3 go to marker 0, and 2 goes to marker 1.
            var index = new IntElementIndex(3, 3);
            index.Add(1, 0);
            index.Add(2, 1);
            index.Add(3, 0);

            var stream = new BufferStream();
            // The index serializes itself through a context, so it is written straight into a
            // buffer rather than through RoundTrip.
            index.Serialize(new SerializationContext(new BinarySerializer(), new BufferWriter(stream)));
            // The serializer builds a self-serialized instance without running its constructor.
            var copy = (IntElementIndex)FormatterServices.GetUninitializedObject(typeof(IntElementIndex));
            // A fresh stream over the written bytes, so reading starts at position zero.
            copy.Deserialize(new DeserializationContext(new BinarySerializer(), new BufferReader(new BufferStream(stream.ToArray()))));

            // Both elements of marker 0 come back in the order they were added.
            Assert.Equal(new[] { 1, 3 }, copy.GetElementsByCoverageMarkerIndex(0));
        }
    }
}
