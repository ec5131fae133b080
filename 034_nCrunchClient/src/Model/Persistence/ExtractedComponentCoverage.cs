/*
 * Packs the code coverage of one component into a compact byte blob and later applies that blob
 * back onto a component. ExtractFromComponent walks members and their coverage results. It writes
 * integers through a BinaryWriter and test references as fixed-width bit fields through a
 * BitWriter over that same writer. InfuseComponentWithCoverage reads these back in exactly the
 * same order. SaveToWriter and LoadFromReader persist only the unique name and the opaque blob, so
 * decoding waits until infusion. Test references are positions in a TestNameIndex, whose capacity
 * fixes the bit widths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Serialization;
using nCrunch.Client.Model.CodeCoverage;
using nCrunch.Core.ProjectItems;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model.Persistence
{
    public class ExtractedComponentCoverage
    {
        private byte[] _data;
        private ComponentUniqueName _componentUniqueName;
        private readonly TestNameIndex _testNameIndex;
        /// <summary>
        /// Width of every test position and per-result test count. Both sides must use an index
        /// with the same MaxNumberOfTestsInIndex, or the bit fields are misread.
        /// </summary>
        private readonly int _bitsPerIndex;

        private readonly StackEntryCodec _stackEntryCodec;

        private ExtractedComponentCoverage(TestNameIndex testNameIndex)
        {
            _testNameIndex = testNameIndex;
            _bitsPerIndex = BitCounter.GetBitsRequiredToStoreValue((uint)testNameIndex.MaxNumberOfTestsInIndex);
            _stackEntryCodec = new StackEntryCodec();
        }

        public static ExtractedComponentCoverage ExtractFromComponent(ModelComponent component, TestNameIndex testIndex)
        {
            var newObject = new ExtractedComponentCoverage(testIndex);
            newObject.ExtractFromComponent(component);
            return newObject;
        }

        private void ExtractFromComponent(ModelComponent component)
        {
            var codeMembers = component.CodeMembers;

            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.Unicode))
            {
                var serializer = new BinarySerializer(typeof(MemberId));

                // Layout: the member count, then for each member its serialized MemberId and
                // content length. After those comes either -1 for no coverage, or the result count
                // followed by each result.
                writer.Write(codeMembers.Length);

                var bitWriter = new BitWriter(writer);
                foreach (var member in codeMembers)
                    ExtractFromMember(bitWriter, member, serializer);

                _data = stream.ToArray();
            }

            ExtractFromComponentUniqueName(component.SnapshotComponent.UniqueName);
        }

        private void ExtractFromMember(BitWriter writer, ModelCodeMember member, BinarySerializer serializer)
        {
            serializer.Serialize(writer.Writer, member.Id);
            // The content length is stored so infusion can skip members whose content has since
            // changed length.
            writer.Writer.Write(((SnapshotComponentMember)member.CodeMember).Content.Length);

            if (member.CodeCoverage == null)
                writer.Writer.Write(-1);
            else
            {
                writer.Writer.Write(member.CodeCoverage.Length);

                foreach (var coverageResult in member.CodeCoverage)
                    ExtractFromTestCoverageResult(writer, coverageResult);
            }
        }

        private void ExtractFromTestCoverageResult(BitWriter writer, TestCoverageResult coverageResult)
        {
            if (coverageResult == null)
            {
                // A null result is a single 0 bit, then padding to the byte boundary.
                writer.WriteBit(false);
                writer.AlignAndFlush();
                return;
            }

            writer.WriteBit(true);

            // The count shares the index bit width, so a count above what that width holds cannot
            // be represented.
            writer.WriteBits((uint)coverageResult.TestsCovered.Count(), _bitsPerIndex);

            foreach (var coveringTest in coverageResult.TestsCovered)
            {
                var indexPosition = _testNameIndex.GetIndexPositionByTestName(coveringTest.Test.TestName);
                writer.WriteBits((uint)indexPosition, _bitsPerIndex);

                // Execution time uses a variable-length code. Zero is a single 0 bit. Below 1024
                // it is bits 1,0 plus 10 bits, so 500 takes 12 bits. Otherwise it is 1,1 plus 32
                // bits, so 5000 takes 34.
                if (coveringTest.ExecutionTime == 0)
                {
                    writer.WriteBit(false);
                    continue;
                }

                writer.WriteBit(true);

                if (coveringTest.ExecutionTime < 1024)
                {
                    writer.WriteBit(false);
                    writer.WriteBits(coveringTest.ExecutionTime, 10);
                }
                else
                {
                    writer.WriteBit(true);
                    writer.WriteBits(coveringTest.ExecutionTime, 32);
                }                    
            }

            // Aligning before the codec writes whole bytes keeps each result, and so the next
            // member's MemberId, on a byte boundary.
            writer.AlignAndFlush();

            _stackEntryCodec.Encode(writer.Writer, coverageResult.ExceptionsCovered.ToArray(), _testNameIndex);
        }

        private TestCoverageResult ExtractTestCoverageResult(BitReader reader, Dictionary<TestName, ModelTest> testLookup)
        {
            if (reader.ReadBit() == false)
            {
                reader.Align();
                return null;
            }

            // Reads mirror the writes field for field; any drift here corrupts everything after it
            // in the blob.
            var numberOfTests = reader.ReadBits(_bitsPerIndex);
            var testsCovered = new List<CoveringTest>((int)numberOfTests);

            while (numberOfTests > 0)
            {
                var indexPosition = reader.ReadBits(_bitsPerIndex);
                uint executionTime = 0;

                if (reader.ReadBit())
                {
                    if (reader.ReadBit())
                        executionTime = reader.ReadBits(32);
                    else
                        executionTime = reader.ReadBits(10);
                }

                var testName = _testNameIndex.GetTestNameByIndexPosition((int)indexPosition);

                // Positions with no name in the index, and names absent from the known tests, are
                // dropped. Their bits were already consumed, so the stream stays in step.
                if (testName != null)
                {
                    var modelTest = testLookup.TryGet(testName);
                    if (modelTest != null)
                        testsCovered.Add(new CoveringTest(modelTest, executionTime));
                }

                numberOfTests--;
            }

            reader.Align();

            var exceptionsCovered = _stackEntryCodec.Decode(reader.Reader, new TestNameLookupIndex(_testNameIndex));

            // Entering tests are not persisted, so restored results have none.
            return new TestCoverageResult(testsCovered, exceptionsCovered);
        }

        public void InfuseComponentWithCoverage(ModelComponent component, IEnumerable<ModelTest> knownTests)
        {
            // ToDictionary throws if two known tests share a name or two members share an Id.
            var testLookup = knownTests.ToDictionary(t => t.TestName);
            
            var memberIdLookup = component.CodeMembers.ToDictionary(m => m.Id);

            using (var stream = new MemoryStream(_data))
            using (var reader = new BinaryReader(stream, Encoding.Unicode))
            {
                var serializer = new BinarySerializer(typeof(MemberId));

                var numberOfMembers = reader.ReadInt32();

                var bitReader = new BitReader(reader);

                while (numberOfMembers > 0)
                {
                    var memberId = serializer.Deserialize<MemberId>(reader);
                    var contentLength = reader.ReadInt32();

                    // Coverage is decoded even for members that end up skipped, because that is
                    // how the reader advances past their bits.
                    var result = ExtractMemberCoverage(bitReader, testLookup);

                    ModelCodeMember member;

                    // Coverage is applied only when the member still exists and its content length
                    // matches the extracted one. It is stamped with the member's current Version.
                    if (result != null && memberIdLookup.TryGetValue(memberId, out member))
                        if (contentLength == ((SnapshotComponentMember)member.CodeMember).Content.Length)
                            member.AssignCodeCoverage(result, ((SnapshotComponentMember)member.CodeMember).Version);

                    numberOfMembers--;
                }
            }
        }

        private TestCoverageResult[] ExtractMemberCoverage(BitReader reader, Dictionary<TestName, ModelTest> testLookup)
        {
            var numberOfResults = reader.Reader.ReadInt32();

            // -1 marks a member that had no coverage array; it yields null, and the caller then
            // leaves that member alone.
            if (numberOfResults == -1)
                return null;

            var results = new TestCoverageResult[numberOfResults];

            for (var i = 0; i < numberOfResults; i++)
                results[i] = ExtractTestCoverageResult(reader, testLookup);

            return results;
        }

        /// <summary>
        /// Writes the unique name and then the length-prefixed blob, the order DeserializeData
        /// reads them back in.
        /// </summary>
        public void SaveToWriter(BinaryWriter writer)
        {
            ComponentUniqueName.SerializeDirectly(writer);
            SaveData(writer, _data);
        }

        private void SaveData(BinaryWriter writer, byte[] data)
        {
            writer.Write(data.Length);
            writer.Write(data);
        }

        /// <summary>
        /// The supplied index must match the one used at extraction, since positions and bit widths
        /// are resolved against it.
        /// </summary>
        public static ExtractedComponentCoverage LoadFromReader(BinaryReader reader, TestNameIndex existingTestNameIndex)
        {
            var newObject = new ExtractedComponentCoverage(existingTestNameIndex);
            newObject.DeserializeData(reader);
            return newObject;
        }

        private byte[] LoadData(BinaryReader reader)
        {
            var dataLength = reader.ReadInt32();
            return reader.ReadBytes(dataLength);
        }

        private void DeserializeData(BinaryReader reader)
        {
            ExtractFromComponentUniqueName(ComponentUniqueName.DeserializeDirectly(reader));
            _data = LoadData(reader);
        }

        public ComponentUniqueName ComponentUniqueName => _componentUniqueName;

        private void ExtractFromComponentUniqueName(ComponentUniqueName uniqueComponentName)
        {
            _componentUniqueName = uniqueComponentName;
        }
    }
}
