/*
 * Root object of the primary cache file, holding components, tests, the coverage database and the
 * snapshot persistent id. All four are fixed at construction and exposed read-only.
 * ClientModelPersister serializes this object with a BinarySerializer rooted at this type after
 * packing the coverage database. The component and test arrays are marked
 * CacheContentsForSerialization.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.Buffering;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.Client.Model.CodeCoverage;

namespace nCrunch.Client.Model.Persistence
{
    [Serializable]
    public class PersistentModelData
    {
        [CacheContentsForSerialization]
        private ModelComponent[] _components;

        [CacheContentsForSerialization]
        private ModelTest[] _tests;

        private CoverageDatabase _coverageDatabase;

        private Guid _snapshotPersistentId;

        public PersistentModelData(ModelComponent[] components, ModelTest[] tests, CoverageDatabase coverageDatabase, Guid snapshotPersistentId)
        {
            _components = components;
            _tests = tests;
            _coverageDatabase = coverageDatabase;
            _snapshotPersistentId = snapshotPersistentId;
        }

        public Guid SnapshotPersistentId
        {
            get { return _snapshotPersistentId; }
        }

        public ModelComponent[] Components
        {
            get { return _components; }
        }

        public ModelTest[] Tests
        {
            get { return _tests; }
        }

        public CoverageDatabase CoverageDatabase
        {
            get { return _coverageDatabase; }
        }
    }
}
