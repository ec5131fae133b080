/*
 * Keeps the client-side model of one component: its code and content members, its build state, and
 * a reverse coverage index that maps class and method ids in this component to the tests covering
 * them. The member arrays are the serialized data. The lookups by file path are built from them on
 * first use and dropped whenever an array is replaced. AddTestToReverseCoverageIndexes records
 * each set a test joins, so RemoveTestFromReverseCoverageIndex can undo it without scanning, and
 * status questions are answered from State.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Processing;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.Compiler;
using nCrunch.Core;

namespace nCrunch.Client.Model
{
    [Serializable]
    public class ModelComponent
    {
        /// <summary>
        /// Only the two member arrays are serialized; every NonSerialized field is null after
        /// deserialization, which is why each is created or rebuilt lazily on access instead of in
        /// the constructor.
        /// </summary>
        [CacheContentsForSerialization] private ModelCodeMember[] _codeMembers;
        [CacheContentsForSerialization] private ModelContentMember[] _contentMembers;
        [NonSerialized] private Dictionary<FilePath, ModelCodeMember> _codeMembersByFilePath;
        [NonSerialized] private Dictionary<FilePath, ModelContentMember> _contentMembersByFilePath;
        [NonSerialized] private Dictionary<ulong, HashSet<ModelTest>> _testsCoveredByClassMethodId;
        [NonSerialized] private Dictionary<ulong, HashSet<ModelTest>> _testsCoveredByClassId;
        /// <summary>
        /// For each test, the reverse-index sets it was added to, so removal touches only those
        /// sets.
        /// </summary>
        [NonSerialized] private ListDictionary<ModelTest, HashSet<ModelTest>> _indexesByTest;
        [NonSerialized] private SnapshotComponent _snapshotComponent;

        public ModelComponent()
        {
            _codeMembers = new ModelCodeMember[] { };
            _contentMembers = new ModelContentMember[] { };
            State = new ModelComponentState();
        }

        public string DteName { get; set; }
        public bool PreviouslyBuiltSuccessfully { get; set; }
        public string VisibleTargetFramework { get; set; }

        private ListDictionary<ModelTest, HashSet<ModelTest>> IndexesByTest
        {
            get
            {
                if (_indexesByTest == null)
                    _indexesByTest = new ListDictionary<ModelTest, HashSet<ModelTest>>();

                return _indexesByTest;
            }
        }

        public ComponentUniqueName UniqueName { get; set; }

        public ModelComponentState State { get; private set; }
        public AssemblyClassMethodData ClassMethodData { get; set; }

        public SnapshotComponent SnapshotComponent
        {
            get { return _snapshotComponent; }
            set { _snapshotComponent = value; }
        }

        /// <summary>
        /// Keyed by class method id; the getter recreates the map when deserialization has left the
        /// field null.
        /// </summary>
        private Dictionary<ulong, HashSet<ModelTest>> TestsCoveredByClassMethodId
        {
            get
            {
                if (_testsCoveredByClassMethodId == null)
                    _testsCoveredByClassMethodId = new Dictionary<ulong, HashSet<ModelTest>>();

                return _testsCoveredByClassMethodId;
            }
        }

        private Dictionary<ulong, HashSet<ModelTest>> TestsCoveredByClassId
        {
            get
            {
                if (_testsCoveredByClassId == null)
                    _testsCoveredByClassId = new Dictionary<ulong, HashSet<ModelTest>>();

                return _testsCoveredByClassId;
            }
        }

        public ModelCodeMember[] CodeMembers
        {
            get { return _codeMembers; }
            // Replacing the array clears the path lookup so the next GetCodeMemberByFilePath
            // rebuilds it from the new members; changing elements in place does not reset it.
            set
            {
                _codeMembers = value;
                _codeMembersByFilePath = null;
            }
        }

        public ModelContentMember[] ContentMembers
        {
            get { return _contentMembers; }
            set
            {
                _contentMembers = value;
                _contentMembersByFilePath = null;
            }
        }

        /// <summary>
        /// Builds the path lookup on first call; two members sharing a file path make ToDictionary
        /// throw.
        /// </summary>
        public ModelCodeMember GetCodeMemberByFilePath(FilePath filePath)
        {
            if (_codeMembersByFilePath == null)
                _codeMembersByFilePath = _codeMembers.ToDictionary(x => x.FilePath);

            return _codeMembersByFilePath.TryGet(filePath);
        }

        /// <summary>
        /// Keyed on the wrapped ContentMember's file path.
        /// </summary>
        public ModelContentMember GetContentMemberByFilePath(FilePath filePath)
        {
            if (_contentMembersByFilePath == null)
                _contentMembersByFilePath = _contentMembers.ToDictionary(x => x.ContentMember.FilePath);

            return _contentMembersByFilePath.TryGet(filePath);
        }

        /// <summary>
        /// True once any test has been indexed against a method id here; sets emptied by removal
        /// stay in the map, so this can remain true after every test is removed.
        /// </summary>
        public bool ClassMethodCoverageDataExists
        {
            get { return TestsCoveredByClassMethodId.Count > 0; }
        }

        public HashSet<ModelTest> GetTestsCoveringClassMethod(ulong classMethodId)
        {
            return TestsCoveredByClassMethodId.TryGet(classMethodId);
        }

        public HashSet<ModelTest> GetTestsCoveringClass(ulong classId)
        {
            return TestsCoveredByClassId.TryGet(classId);
        }

        /// <summary>
        /// Removes the test from each set recorded for it, then drops those records.
        /// </summary>
        public void RemoveTestFromReverseCoverageIndex(ModelTest modelTest)
        {
            foreach (HashSet<ModelTest> set in IndexesByTest.Get(modelTest))
            {
                set.Remove(modelTest);
            }

            IndexesByTest.RemoveAll(modelTest);
        }

        /// <summary>
        /// Indexes the test twice: once by the method ids and once by the class ids it covers in
        /// this component.
        /// </summary>
        public void AddTestToReverseCoverageIndexes(ModelTest modelTest)
        {
            addTestToReverseIndex(modelTest, modelTest.CoveredClassMethodIdsByComponentUniqueName, TestsCoveredByClassMethodId);
            addTestToReverseIndex(modelTest, modelTest.CoveredClassIdsByComponentUniqueName, TestsCoveredByClassId);
        }

        /// <summary>
        /// This component's ids are found on the test by UniqueName, so UniqueName must match the
        /// key the test uses; a test with no entry here is skipped. Each id's set is created on
        /// first use, e.g. a test covering ids 4 and 9 lands in two sets, both recorded against the
        /// test.
        /// </summary>
        private void addTestToReverseIndex(ModelTest modelTest, Dictionary<ComponentUniqueName, HashSet<ulong>> indexOnTest, Dictionary<ulong, HashSet<ModelTest>> reverseIndexOnComponent)
        {
            var ids = indexOnTest.TryGet(UniqueName);

            if (ids == null)
                return;

            foreach (var id in ids)
            {
                var classMethodSet = reverseIndexOnComponent.TryGet(id);
                if (classMethodSet == null)
                    reverseIndexOnComponent[id] = classMethodSet = new HashSet<ModelTest>();

                classMethodSet.Add(modelTest);
                IndexesByTest.Add(modelTest, classMethodSet);
            }
        }

        /// <summary>
        /// True for not built, ignored, first build in progress, and any out-of-date or rebuilding
        /// state; settled results such as BuildSuccessful or BuildFailed, and unlisted statuses,
        /// give false.
        /// </summary>
        public bool IsOutOfDate
        {
            get
            {
                switch (State.Status)
                {
                    case ModelComponentStatus.NotBuilt:
                    case ModelComponentStatus.Ignored:
                    case ModelComponentStatus.BuildingForFirstTime:
                    case ModelComponentStatus.LastBuildSuccessfulAndOutOfDate:
                    case ModelComponentStatus.LastBuildSuccessfulAndRebuilding:
                    case ModelComponentStatus.LastBuildFailedAndOutOfDate:
                    case ModelComponentStatus.LastBuildFailedAndRebuilding: 
                        return true;

                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Includes the out-of-date and rebuilding failure states, so a rebuild in progress still
        /// reports the earlier failure.
        /// </summary>
        public bool HasFailedBuild
        {
            get
            {
                switch (State.Status)
                {
                    case ModelComponentStatus.BuildFailed:
                    case ModelComponentStatus.LastBuildFailedAndOutOfDate:
                    case ModelComponentStatus.LastBuildFailedAndRebuilding:
                        return true;

                    default:
                        return false;
                }
            }
        }

        public override string ToString()
        {
            return DteName ?? "(null-named component)";
        }
    }
}
