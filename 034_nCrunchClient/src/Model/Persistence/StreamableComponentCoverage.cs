/*
 * Captures a component's per-member code coverage as two byte blobs so it can be written to a
 * stream, restored from it and reattached to a rebuilt component. Extraction walks every code
 * member into a coverage blob and numbers each covering test the first time it appears. It then
 * writes the resulting name-to-number index into a second blob. SaveToWriter and LoadFromReader
 * move the component name and both blobs in a fixed order. InfuseComponentWithCoverage reverses
 * extraction: it resolves numbers back to tests the caller still knows and drops coverage for
 * members that are missing or whose content length has changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using nCrunch.Client.Model.CodeCoverage;
using nCrunch.Client.Model.Persistence;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Serialization;
using nCrunch.Core.ProjectItems;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model.Persistence
{


    public class StreamableComponentCoverage
    {
        /// <summary>
        /// Member coverage blob: a member count, then for each member its id, its content length
        /// and its coverage items, with tests referred to by the numbers kept in
        /// serializedCoverageItems.
        /// </summary>
        private byte[] serializedCoverageMaps;
        /// <summary>
        /// Test index blob: a count, then pairs of a test name and the number used for that test in
        /// serializedCoverageMaps.
        /// </summary>
        private byte[] serializedCoverageItems;
        private ExceptionStackSerializer exceptionStackSerializer;
        private ComponentUniqueName componentUniqueName;

        public StreamableComponentCoverage()
        {
            exceptionStackSerializer = new ExceptionStackSerializer();
        }

        public static StreamableComponentCoverage ExtractFromComponent(ModelComponent component)
        {
            var result = new StreamableComponentCoverage();
            result.ExtractCoverageFromComponent(component);
            return result;
        }

        private void ExtractCoverageFromComponent(ModelComponent component)
        {
            var coverageUniqueIds = new Dictionary<TestName, int>();
            var codeMembers = component.CodeMembers;

            using (var serializedCoverageData = new MemoryStream())
            {
                using (var blobWriter = new BinaryWriter(serializedCoverageData, Encoding.Unicode))
                {
                    var idKeySerializer = new BinarySerializer(typeof(MemberId));

                    // The member count comes first so the reader knows how many member records to
                    // consume.
                    blobWriter.Write(codeMembers.Length);
                    foreach (var codeMember in codeMembers)
                    {
                        SerializeCoverageDataForMember(blobWriter, coverageUniqueIds, codeMember, idKeySerializer);
                    }
                }

                // The index is built only after every member has been written, because test
                // numbers are assigned while the members are serialized.
                using (var serializedIndexData = new MemoryStream())
                {
                    using (var indexWriter = new BinaryWriter(serializedIndexData, Encoding.Unicode))
                    {
                        SerializeCoverageIndex(indexWriter, coverageUniqueIds);
                    }

                    serializedCoverageMaps = serializedCoverageData.ToArray();
                    serializedCoverageItems = serializedIndexData.ToArray();
                    ComponentUniqueName = component.SnapshotComponent.UniqueName;
                }
            }
        }

        private void SerializeCoverageIndex( BinaryWriter writer, Dictionary<TestName, int> coverageUniqueIds )
        {
            writer.Write( coverageUniqueIds.Count );
            foreach ( var item in coverageUniqueIds )
            {
                item.Key.SerializeDirectly( writer );
                writer.Write( item.Value );
            }
        }

        private void SerializeCoverageDataForMember(BinaryWriter writer, Dictionary<TestName, int> testIds, ModelCodeMember member, BinarySerializer memberIdSerializer)
        {
            memberIdSerializer.Serialize(writer, member.Id, null);
            // The content length is stored so that restoring can reject coverage recorded against
            // a member whose content has since changed size. Each member must be a
            // SnapshotComponentMember, or the cast throws.
            writer.Write(((SnapshotComponentMember) member.CodeMember).Content.Length);

            if (member.CodeCoverage == null)
            {
                // -1 marks a member with no coverage array, as distinct from a zero-length array,
                // and DeserializeCoverage reads it back as null.
                writer.Write(-1);
                return;
            }

            writer.Write(member.CodeCoverage.Length);
            foreach (var coverageItem in member.CodeCoverage)
            {
                SerializeCoverageForItem(writer, testIds, coverageItem);
            }
        }

        private void SerializeCoverageForItem(BinaryWriter writer, Dictionary<TestName, int> testIds, TestCoverageResult codeCoverageResult)
        {
            if (codeCoverageResult == null)
            {
                writer.Write(-1);
                return;
            }

            writer.Write( codeCoverageResult.TestsCovered.Count() );
            foreach ( var test in codeCoverageResult.TestsCovered )
            {
                // Tests get dense numbers in first-seen order, shared across all members: the
                // first new test becomes 0 and the next becomes 1. A test that covers many lines
                // is therefore stored once in the index and as an int everywhere else.
                if ( !testIds.TryGetValue( test.Test.TestName, out var testId ) )
                {
                    testId = testIds.Count;
                    testIds.Add( test.Test.TestName, testId );
                }

                writer.Write( testId );
                writer.Write( test.ExecutionTime );
            }

            // Exception stacks are written with the same test numbering, which is why the
            // dictionary is passed along.
            exceptionStackSerializer.Serialize( writer, codeCoverageResult.ExceptionsCovered.ToArray(), testIds );
        }

        /// <summary>
        /// Only index entries whose test is in knownTestsByName are kept, so numbers for tests that
        /// no longer exist stay unresolved and are skipped when coverage is read.
        /// </summary>
        private Dictionary<int, TestName> DeserializeTestNames(Dictionary<TestName, ModelTest> knownTestsByName)
        {
            var testNamesById = new Dictionary<int, TestName>();

            using (var serializedIndexData = new MemoryStream(serializedCoverageItems))
            {
                using (var indexReader = new BinaryReader(serializedIndexData, Encoding.Unicode))
                {
                    var testCount = indexReader.ReadInt32();
                    while (testCount > 0)
                    {
                        var testName = TestName.DeserializeDirectly(indexReader);
                        var testId = indexReader.ReadInt32();

                        if (knownTestsByName.ContainsKey(testName))
                        {
                            testNamesById.Add(testId, testName);
                        }

                        testCount--;
                    }
                }
            }

            return testNamesById;
        }

        public void InfuseComponentWithCoverage(ModelComponent component, IEnumerable<ModelTest> knownTests)
        {
            // ToDictionary throws on duplicate test names, so knownTests must hold each name only
            // once.
            var knownTestsById = knownTests.ToDictionary(t => t.TestName);
            var testNamesById = DeserializeTestNames(knownTestsById);

            var codeMembersById = component.CodeMembers.ToDictionary(m => m.Id);

            using (var serializedCoverageData = new MemoryStream(serializedCoverageMaps))
            {
                using (var serializedData = new BinaryReader(serializedCoverageData, Encoding.Unicode))
                {
                    var idKeySerializer = new BinarySerializer(typeof (MemberId));

                    var memberCount = serializedData.ReadInt32();
                    while (memberCount > 0)
                    {
                        var memberId = idKeySerializer.Deserialize<MemberId>(serializedData);
                        var contentLength = serializedData.ReadInt32();
                        // Coverage is read before the checks below because the reader must move
                        // past this member's record even when the record is then discarded.
                        var coverage = DeserializeCoverage(serializedData, testNamesById, knownTestsById);

                        // Coverage is applied only when it exists, the member is still in the
                        // component, and the stored content length equals the current one. For
                        // example, a stored length of 120 against a current length of 118 leaves
                        // the member without restored coverage.
                        if (coverage != null && codeMembersById.TryGetValue(memberId, out var memberToInfuse) && contentLength == ((SnapshotComponentMember) memberToInfuse.CodeMember).Content.Length)
                        {
                            memberToInfuse.AssignCodeCoverage(coverage, ((SnapshotComponentMember) memberToInfuse.CodeMember).Version);
                        }

                        memberCount--;
                    }
                }
            }
        }

        private TestCoverageResult[] DeserializeCoverage(BinaryReader reader, Dictionary<int, TestName> testNamesById, Dictionary<TestName, ModelTest> knownTestsByName)
        {
            var numberOfItems = reader.ReadInt32();
            if (numberOfItems == -1)
            {
                return null;
            }

            var result = new TestCoverageResult[numberOfItems];
            for (var n = 0; n < numberOfItems; n++)
            {
                result[n] = DeserializeCoverageResult(reader, testNamesById, knownTestsByName);
            }

            return result;
        }

        private TestCoverageResult DeserializeCoverageResult(BinaryReader reader, Dictionary<int, TestName> testNamesById, Dictionary<TestName, ModelTest> knownTestsByName)
        {
            var numberOfCoveringTests = reader.ReadInt32();
            // -1 is the marker SerializeCoverageForItem writes for a null coverage item.
            if (numberOfCoveringTests == -1)
            {
                return null;
            }

            var coveringTests = new List<CoveringTest>( numberOfCoveringTests );

            while ( numberOfCoveringTests > 0 )
            {
                var testId = reader.ReadInt32();
                // Each entry is a test number and a time. Both are consumed even when the test
                // cannot be resolved, which keeps the stream aligned for the next entry.
                var coverageTime = reader.ReadUInt32();
                var testName = testNamesById.TryGet( testId );

                if ( testName != null )
                {
                    var test = knownTestsByName.TryGet( testName );
                    if ( test != null )
                    {
                        coveringTests.Add( new CoveringTest( test, coverageTime ) );
                    }
                }

                numberOfCoveringTests--;
            }

            // Exception stacks follow the covering tests in each item's record and resolve test
            // numbers through the same filtered map.
            var exceptionCoverage = exceptionStackSerializer.Deserialize( reader, new TestNameResolver( testNamesById ) );

            return new TestCoverageResult(coveringTests, exceptionCoverage);
        }

        public void SaveToWriter(BinaryWriter writer)
        {
            // The order is name, index blob, then coverage blob. LoadCoverageData reads in exactly
            // this order, so the two methods must change together.
            ComponentUniqueName.SerializeDirectly(writer);
            WriteBlob(writer, serializedCoverageItems);
            WriteBlob(writer, serializedCoverageMaps);
        }

        private void WriteBlob(BinaryWriter writer, byte[] blob)
        {
            // Each blob is prefixed with its Int32 length so the reader can take exactly that many
            // bytes.
            writer.Write(blob.Length);
            writer.Write(blob);
        }

        public static StreamableComponentCoverage LoadFromReader(BinaryReader reader)
        {
            var result = new StreamableComponentCoverage();
            result.LoadCoverageData( reader );

            return result;
        }

        private byte[] ReadBlob(BinaryReader reader)
        {
            var length = reader.ReadInt32();
            // ReadBytes returns fewer bytes than requested, rather than throwing, if the stream
            // ends early.
            var blob = reader.ReadBytes(length);
            return blob;
        }

        private void LoadCoverageData(BinaryReader reader)
        {
            ComponentUniqueName = ComponentUniqueName.DeserializeDirectly(reader);
            this.serializedCoverageItems = ReadBlob(reader);
            this.serializedCoverageMaps = ReadBlob(reader);
        }

        public ComponentUniqueName ComponentUniqueName
        {
            get => this.componentUniqueName;
            private set => this.componentUniqueName = value;
        }
    }
}
