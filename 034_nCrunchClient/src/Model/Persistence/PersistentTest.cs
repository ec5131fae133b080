/*
 * Holds one test's state in a form that can be written to and read from the binary results stream,
 * and rebuilds a ModelTest from it. CreateFromModelTest and WriteToStream are used on save, while
 * Read and ToModelTest are used on load. Read must consume fields in exactly the order
 * WriteToStream writes them, since the stream carries no field markers.
 */
using System.Collections.Generic;
using System.IO;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model.Persistence
{              
    public class PersistentTest
    {
        /// <summary>
        /// Shared by all instances to write and read the entry location's MemberId.
        /// </summary>
        private static readonly BinarySerializer binarySerializer = new BinarySerializer(typeof(MemberId));

        private TestName testName;
        private ComponentUniqueName componentUniqueName;
        private MemberId entryLocationMemberId;
        private int entryLocationLineNumber;
        private bool isPinned;
        /// <summary>
        /// On save this is true when the test is impacted or its impaction is unexecuted; on load
        /// both cases are restored as impacted.
        /// </summary>
        private bool isImpacted;
        private bool isIgnored;
        private bool isOutOfDate;
        private bool hasPassedBefore;
        private bool hasSlowFixtureSetup;

        private TestDiscoveryData discoveryData;
        private TestExecutionOutput executionOutput;

        /// <summary>
        /// Requires a non-null EntryLocation, which is dereferenced here; PersistentStateManager
        /// filters its tests accordingly.
        /// </summary>
        public static PersistentTest CreateFromModelTest(ModelTest modelTest)
        {
            var result = new PersistentTest();

            result.testName = modelTest.TestName;
            result.entryLocationMemberId = modelTest.EntryLocation.ModelCodeMember.Id;
            result.entryLocationLineNumber = modelTest.EntryLocation.LineNumber;
            result.componentUniqueName = modelTest.SnapshotComponent.UniqueName;
            result.isPinned = modelTest.IsPinned;
            result.isImpacted = modelTest.IsImpacted.Value || modelTest.IsImpactionUnexecuted.Value;
            result.isIgnored = modelTest.IsIgnored;
            result.isOutOfDate = modelTest.IsOutOfDate.Value;
            result.discoveryData = modelTest.DiscoveryData;
            result.executionOutput = modelTest.ExecutionOutput;
            result.hasPassedBefore = modelTest.HasPassedBefore;
            result.hasSlowFixtureSetup = modelTest.HasSlowFixtureSetup;

            return result;
        }

        /// <summary>
        /// Reads the fields in the order WriteToStream writes them. Execution output is read with
        /// the same storage directory and test name that were used when it was written.
        /// </summary>
        public static PersistentTest Read(BinaryReader reader, DirectoryPath storageDir)
        {
            var testName = TestName.DeserializeDirectly(reader);

            var result = new PersistentTest();
            result.testName = testName;
            result.componentUniqueName = ComponentUniqueName.DeserializeDirectly(reader);
            result.entryLocationMemberId = binarySerializer.Deserialize<MemberId>(reader);
            result.entryLocationLineNumber = reader.ReadInt32();
            result.isImpacted = reader.ReadBoolean();
            result.isPinned = reader.ReadBoolean();
            result.isIgnored = reader.ReadBoolean();
            result.isOutOfDate = reader.ReadBoolean();
            result.hasPassedBefore = reader.ReadBoolean();
            result.hasSlowFixtureSetup = reader.ReadBoolean();

            result.executionOutput = TestExecutionOutput.Read(reader, storageDir, testName);
            result.discoveryData = TestDiscoveryData.Read(reader);

            return result;
        }

        /// <summary>
        /// Execution output is optional and is preceded by a boolean presence flag. Discovery data
        /// is always written, so it must not be null.
        /// </summary>
        public void WriteToStream(BinaryWriter writer, DirectoryPath storageDir) 
        {
            testName.SerializeDirectly(writer);
            componentUniqueName.SerializeDirectly(writer);
            binarySerializer.Serialize(writer, entryLocationMemberId);
            writer.Write(entryLocationLineNumber);
            writer.Write(isImpacted);
            writer.Write(isPinned);
            writer.Write(isIgnored);
            writer.Write(isOutOfDate);
            writer.Write(hasPassedBefore);
            writer.Write(hasSlowFixtureSetup);

            var hasOutput = executionOutput != null;
            writer.Write(hasOutput);
            if (hasOutput)
                executionOutput.Write(writer, storageDir, testName);

            discoveryData.Write(writer);
        }

        public override string ToString()
        {
            return string.Format("(Persisted) {0}", testName);
        }

        public ModelTest ToModelTest(
            IDictionary<ComponentUniqueName, ModelComponent> knownComponents, 
            IDictionary<MemberId, ModelCodeMember> knownCodeMembers)
        {
            ModelComponent component;
            if (!knownComponents.TryGetValue(componentUniqueName, out component))
                return null;

            ModelCodeMember codeMember;
            if (!knownCodeMembers.TryGetValue(entryLocationMemberId, out codeMember))
                return null;

            var entryLocation = entryLocationLineNumber < 0 
                ? null 
                : new TestEntryLocation(codeMember, codeMember.CoverageMemberVersion, entryLocationLineNumber);

            var result = new ModelTest(testName, discoveryData)
            {
                SnapshotComponent = component.SnapshotComponent,
                ModelComponent = component,
                EntryLocation = entryLocation,
                IsPinned = isPinned,
                IsIgnored = isIgnored,
                ExecutionOutput = executionOutput,
                HasPassedBefore = hasPassedBefore,
                HasSlowFixtureSetup = hasSlowFixtureSetup
            };

            // Only a saved true is applied; otherwise the flag is left as the new ModelTest set
            // it.
            if (isImpacted)
                result.IsImpacted.Set(0);

            if (isOutOfDate)
                result.IsOutOfDate.Set(0);

            return result;
        }
    }
}
