/*
 * Gives each test name a dense integer position in the order the names are first requested, and
 * keeps lookups in both directions so that saved data can refer to tests by position. Write stores
 * the count and then the names in position order. Read rebuilds both lookups from that stream, so
 * a name keeps its position across a save and load. The bit width derived from the maximum test
 * count is exposed for sizing saved position entries.
 */
using System.Collections.Generic;
using System.IO;
using nCrunch.Common;

namespace nCrunch.Client.Model.Persistence
{
    public class TestNameIndex
    {
        public TestNameIndex(int maxNumberOfTests, Dictionary<TestName, int> existingPositionsByName = null, List<TestName> existingNamesByPosition = null) 
        {
            m_MaxNumberOfTests = maxNumberOfTests;
            // Collections passed in are adopted, not copied; otherwise maxNumberOfTests only sets
            // the initial capacity.
            m_PositionsByName = existingPositionsByName ?? new Dictionary<TestName, int>(maxNumberOfTests);
            m_NamesByPosition = existingNamesByPosition ?? new List<TestName>(maxNumberOfTests);
            UpdateReferenceBitcount(BitCounter.GetBitsRequiredToStoreValue((uint)maxNumberOfTests));
        }

        public static TestNameIndex Read(BinaryReader reader, int maxNumberOfTests)
        {
            var existingIndexSize = reader.ReadInt32();
            var existingPositionsByName = new Dictionary<TestName, int>(existingIndexSize);
            var existingNamesByPosition = new List<TestName>(existingIndexSize);

            for (var position = 0; position < existingIndexSize; position++)
            {
                var name = TestName.DeserializeDirectly(reader);
                // The position is the name's order in the stream, mirroring Write. A repeated name
                // would keep its last position in the dictionary while the list holds both
                // entries.
                existingPositionsByName[name] = position;
                existingNamesByPosition.Add(name);
            }

            return new TestNameIndex(maxNumberOfTests, existingPositionsByName, existingNamesByPosition);
        }

        public int MaxNumberOfTestsInIndex => m_MaxNumberOfTests;
        public int MaxBitsRequiredForSavedTestNameIndexEntry => m_MaxBitsRequiredForSavedTestNameIndexEntry;

        private void UpdateReferenceBitcount(int maxBitsRequiredForSavedTestNameIndexEntry)
        {
            m_MaxBitsRequiredForSavedTestNameIndexEntry = maxBitsRequiredForSavedTestNameIndexEntry;
        }

        public int GetIndexPositionByTestName(TestName testName)
        {
            int position;
            if (m_PositionsByName.TryGetValue(testName, out position))
                return position;

            // An unknown name is appended; e.g. with three names already held, it gets position 3.
            position = m_NamesByPosition.Count;
            m_PositionsByName[testName] = position;
            m_NamesByPosition.Add(testName);

            return position;
        }

        public TestName GetTestNameByIndexPosition(int indexPosition)
        {
            // A position that was never assigned is out of range for the list and throws.
            return m_NamesByPosition[indexPosition];
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(m_NamesByPosition.Count);
            foreach (var name in m_NamesByPosition) 
                name.SerializeDirectly(writer);
        }

        private Dictionary<TestName, int> m_PositionsByName;
        private List<TestName> m_NamesByPosition;

        private int m_MaxNumberOfTests;
        private int m_MaxBitsRequiredForSavedTestNameIndexEntry;
    }
}
