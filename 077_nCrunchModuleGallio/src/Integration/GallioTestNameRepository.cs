using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.TestExecution;

namespace nCrunch.Module.Gallio.Integration
{
    /// <summary>
    /// Maps what Gallio reports (a test's id, a fixture's type name) back to the names of the tests being run.
    /// </summary>
    public class GallioTestNameRepository
    {
        private readonly Dictionary<string, TestName> _testNamesByGallioId;
        private readonly Dictionary<string, TestName> _fixtureNamesByTypeName;

        public GallioTestNameRepository(IList<PendingTest> testsToRun)
        {
            _testNamesByGallioId = testsToRun.ToDictionaryDiscardingDuplicates(t => t.FrameworkMetadata[GallioMetadataKeys.TestId], t => t.TestName);
            _fixtureNamesByTypeName = testsToRun.ToDictionaryDiscardingDuplicates(t => t.TestName.FixtureNameWithParameters, t => t.TestName.TestFixtureName);
        }

        public TestName GetTestNameForTest(string gallioTestId)
        {
            return _testNamesByGallioId.TryGet(gallioTestId);
        }

        public TestName GetTestNameForFixture(string typeName)
        {
            return _fixtureNamesByTypeName.TryGet(typeName);
        }
    }
}
