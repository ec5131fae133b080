/*
 * Keeps per-test line coverage and converts it to and from compact bit-packed sections so it can
 * be persisted and restored section by section. BeginPacking installs index tables that turn
 * tests, code members and components into small integers and allocates the sections. PackSection
 * then encodes a subset of tests into each section, and UnpackSection decodes a section back into
 * _coverageByTest. Serialize writes the index tables, the base build state and the raw section
 * bytes; Deserialize reads them in the same order and leaves the sections packed. After the last
 * UnpackSection call the tables and section bytes are released.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.Buffering;
using nCrunch.Common.Containers;
using nCrunch.Common.Serialization;
using nCrunch.Core.ChangeTracking;
using nCrunch.Client.Model.Persistence;

namespace nCrunch.Client.Model.CodeCoverage.Indexes.Line
{
    /// <summary>
    /// Efficient two-dimensional data store and retriever, keyed off test, component name
    /// </summary>
    public class LineCoverageIndex : CoverageIndex<LineCoveragePoint>, ISelfSerializable
    {
        /// <summary>
        /// Position in Items is the integer written for a test; every stored test index uses
        /// MaxBitsRequiredInItemStorage bits.
        /// </summary>
        private PackingIndex<ModelTest> _packingTestIndex;
        private PackingIndex<ModelCodeMember> _packingMemberIndex;
        private PackingIndex<ComponentUniqueName> _packingComponentIndex;
        /// <summary>
        /// One byte stream per section, indexed by section number; set to null once every section
        /// has been unpacked.
        /// </summary>
        private BufferStream[] _packedSections;
        /// <summary>
        /// Number of sections not yet unpacked: assigned only by Deserialize and decremented by
        /// UnpackSection.
        /// </summary>
        private int _packedSectionCount;

        public void BeginPacking(int numberOfSections, PackingIndex<ModelTest> testIndex, PackingIndex<ModelCodeMember> memberIndex, PackingIndex<ComponentUniqueName> componentIndex)
        {
            _packingTestIndex = testIndex;
            _packingMemberIndex = memberIndex;
            _packingComponentIndex = componentIndex;
            _packedSections = new BufferStream[numberOfSections];
        }

        public void PackSection(int sectionIndex)
        {
            // The stream is stored in the array as it is created, so the bytes remain reachable
            // for Serialize after the writer is gone; it starts with 16 KiB of capacity.
            var writer = new BitWriter(new BufferWriter(_packedSections[sectionIndex] = new BufferStream(16*1024)));
            // Tests are striped across sections: with 4 sections, section 1 takes tests 1, 5, 9
            // and so on, so each test lands in exactly one section and sections do not depend on
            // each other.
            for (var testIndex = (uint) sectionIndex; testIndex < _packingTestIndex.Items.Length; testIndex += (uint)_packedSections.Length)
            {
                // The test index is written even when the test has no coverage, because
                // UnpackSection reads records until the stream ends and needs the index to know
                // which test each record belongs to.
                writer.WriteBits(testIndex, _packingTestIndex.MaxBitsRequiredInItemStorage);

                var test = _packingTestIndex.Items[testIndex];
                var testCoverage = _coverageByTest.TryGet(test);

                // A single presence bit; when it is false, the record is just the test index plus
                // this bit.
                writer.WriteBit(testCoverage != null);

                if (testCoverage != null)
                {
                    // Components with no id in the component index (negative result) cannot be
                    // encoded, so they are left out. The lazy query is evaluated again by Count
                    // and again by the foreach.
                    var validComponents = testCoverage.Where(c => _packingComponentIndex.GetIndexIdForItem(c.Key) >= 0);

                    // The count uses a full 32 bits so the reader knows how many component records
                    // follow.
                    writer.WriteInt32(validComponents.Count());
                    foreach(var component in validComponents)
                    {
                        var componentIndex = _packingComponentIndex.GetIndexIdForItem(component.Key);
                        writer.WriteBits((uint) componentIndex, _packingComponentIndex.MaxBitsRequiredInItemStorage);
                        WriteCoveragePointsForTest(null, writer, component.Value, _packingMemberIndex);
                    }
                    // Pads to a byte boundary after each covered test, and UnpackSection calls
                    // Align at the same point. An uncovered test's record is not padded, and the
                    // reader does not align there either.
                    writer.AlignAndFlush();
                }
            }
        }
        
        public void UnpackSection(int sectionIndex)
        {
            var memoryStream = _packedSections[sectionIndex];
            memoryStream.Seek(0, SeekOrigin.Begin);
            var reader = new BitReader(new BufferReader(memoryStream));
            // No record count is stored, so reading stops when the stream position reaches its
            // length.
            while (reader.Reader.UnderlyingStream.Position < reader.Reader.UnderlyingStream.Length)
            {
                var testIndex = reader.ReadBits(_packingTestIndex.MaxBitsRequiredInItemStorage);
                var test = _packingTestIndex.Items[testIndex];
                var containsTestCoverage = reader.ReadBit();

                if (containsTestCoverage)
                {
                    var componentCount = reader.ReadInt32();
                    var testCoverage = new Dictionary<ComponentUniqueName, TestCoveragePointList<LineCoveragePoint>>(componentCount);
                    while (componentCount > 0)
                    {
                        var componentIndex = reader.ReadBits(_packingComponentIndex.MaxBitsRequiredInItemStorage);
                        // A fixed bit width can hold values past the end of the table (5
                        // components need 3 bits, which allows values up to 7), so an out-of-range
                        // value means corrupt data.
                        if (componentIndex >= _packingComponentIndex.Items.Length)
                        {
                            throw new System.Exception("Failed to unpack line coverage index.  Component numerical index is out of range (" + componentIndex + " >= " + _packingComponentIndex.Items.Length + ").  Component count is " + componentCount);
                        }               
                        var unpackedComponent = _packingComponentIndex.Items[componentIndex];
                        testCoverage[unpackedComponent] = ReadCoveragePointsForTest(null, reader, _packingMemberIndex, test);
                        componentCount--;
                    }

                    // The lock serialises writes to the shared dictionary when several sections
                    // are unpacked at the same time.
                    lock (_coverageByTest)
                    {
                        _coverageByTest[test] = testCoverage;
                    }
                    // Matches the AlignAndFlush done after each covered test in PackSection.
                    reader.Align();
                }
            }
            // The call that brings the counter to zero releases the packing state.
            Interlocked.Decrement(ref _packedSectionCount);
            if (_packedSectionCount == 0)
            {
                finishUnpacking();
            }
        }

        /// <summary>
        /// After this, neither PackSection nor UnpackSection can run until BeginPacking or
        /// Deserialize installs new tables.
        /// </summary>
        private void finishUnpacking()
        {
            _packedSections = null;
            _packingTestIndex = null;
            _packingMemberIndex = null;
            _packingComponentIndex = null;
        }

        /// <summary>
        /// The write order here must match the read order in Deserialize field for field.
        /// </summary>
        public override void Serialize(SerializationContext context)
        {
            context.Serializer.SerializeKnownType<PackingIndex<ModelTest>>(context, _packingTestIndex);
            context.Serializer.SerializeKnownType<PackingIndex<ModelCodeMember>>(context, _packingMemberIndex);
            context.Serializer.SerializeKnownType<PackingIndex<ComponentUniqueName>>(context, _packingComponentIndex);

            WriteCoverageLineBuildState(context, _packingMemberIndex);

            // Layout: the section count, then for each section its byte length followed by its raw
            // bytes.
            context.Writer.Write(_packedSections.Length);
            foreach (var stream in _packedSections)
            {
                context.Writer.Write((int)stream.Length);
                stream.Seek(0, SeekOrigin.Begin);
                stream.WriteTo((Stream)context.Writer.UnderlyingStream);
            }
        }

        public override void Deserialize(DeserializationContext context)
        {
            _packingTestIndex = context.Serializer.DeserializeKnownType<PackingIndex<ModelTest>>(context);
            _packingMemberIndex = context.Serializer.DeserializeKnownType<PackingIndex<ModelCodeMember>>(context);
            _packingComponentIndex = context.Serializer.DeserializeKnownType<PackingIndex<ComponentUniqueName>>(context);

            // Base storage is sized from the test and member counts before the build state is read
            // into it.
            Initialise(_packingTestIndex.Items.Length, _packingMemberIndex.Items.Length);
            
            ReadCoverageLineBuildState(context, _packingMemberIndex);

            _packedSectionCount = context.Reader.ReadInt32();
            _packedSections = new BufferStream[PackedSectionCount];
            for (var n = 0; n < _packedSections.Length; n++)
            {
                var streamLength = context.Reader.ReadInt32();
                // Sections stay packed here; the caller must then call UnpackSection once for each
                // index from 0 to PackedSectionCount - 1.
                _packedSections[n] = new BufferStream(context.Reader.ReadBytes(streamLength));
            }
        }

        public int PackedSectionCount
        {
            get { return _packedSectionCount; }
        }

        /// <summary>
        /// Variable-length time: 0 is written as one 0 bit; values from 1 to 1023 are written as 1,
        /// 0 plus 10 bits (500 takes 12 bits); larger values are written as 1, 1 plus 32 bits (5000
        /// takes 34 bits).
        /// </summary>
        protected override void WritePoint(SerializationContext context, BitWriter writer, CoveragePoint point)
        {
            var lineCoveragePoint = (LineCoveragePoint) point;
            if (lineCoveragePoint.ExecutionTime == 0)
            {
                writer.WriteBit(false);
                return;
            }

            writer.WriteBit(true);

            if (lineCoveragePoint.ExecutionTime < 1024)
            {
                writer.WriteBit(false);
                writer.WriteBits(lineCoveragePoint.ExecutionTime, 10);
            }
            else
            {
                writer.WriteBit(true);
                writer.WriteBits(lineCoveragePoint.ExecutionTime, 32);
            }
        }

        /// <summary>
        /// Mirrors WritePoint: a clear first bit means a time of zero, and otherwise the second bit
        /// chooses between a 32-bit and a 10-bit value.
        /// </summary>
        protected override CoveragePoint ReadPoint(DeserializationContext context, BitReader reader, ModelTest test, ModelCodeMember codeMember, int lineIndex)
        {
            uint executionTime = 0;
            if (reader.ReadBit())
            {
                if (reader.ReadBit())
                {
                    executionTime = reader.ReadBits(32);
                }
                else
                {
                    executionTime = reader.ReadBits(10);
                }
            }
            return new LineCoveragePoint(test, codeMember, lineIndex, executionTime);
        }
    }
}
