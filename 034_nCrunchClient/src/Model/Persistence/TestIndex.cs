/*
 * Assigns each test a numeric id equal to its position in an array and keeps a reverse dictionary
 * for lookup. It also records the bit width needed for those ids. Only the array is serialized;
 * after deserialization the map and bit width are rebuilt from it, so ids come out the same as
 * long as order is kept.
 */
using System.Collections.Generic;
using nCrunch.Common.Serialization;

namespace nCrunch.Client.Model.Persistence
{
	[RequiresTypeForSerialization(typeof(ModelTest[]))]
	public class TestIndex : ISelfSerializable
	{
		private ModelTest[] allTests;
		private Dictionary<ModelTest, int> testIndexMap;
		private int maxIndexBits;

		public TestIndex(ModelTest[] allTestsInIndex)
		{
			SetAllTestsAndGenerateIndexMap(allTestsInIndex);
		}

		public void Serialize(SerializationContext context)
		{
			context.Serializer.SerializeKnownType<ModelTest[]>(context, allTests);
		}

		public void Deserialize(DeserializationContext context)
		{
			SetAllTestsAndGenerateIndexMap(context.Serializer.DeserializeKnownType<ModelTest[]>(context));
		}

		private void SetAllTestsAndGenerateIndexMap(ModelTest[] value)
		{
			allTests = value;
			// Dictionary.Add throws if the same test appears twice, so the array must hold
			// distinct tests.
			testIndexMap = new Dictionary<ModelTest, int>(value.Length);
			for (var x = 0; x < allTests.Length; x++)
			{
				testIndexMap.Add(allTests[x], x);
			}

			// The width comes from the test count itself, not the highest id; for 5 tests the
			// value passed is 5, while the highest id is 4.
			SetMaxIndexBits(BitCounter.GetBitsRequiredToStoreValue((uint) allTests.Length));
		}

		public int GetIndexIdForTest(ModelTest test)
		{
			int id;
			// Returns -1 for a test that is not in the index.
			return testIndexMap.TryGetValue(test, out id) ? id : -1;
		}

		public ModelTest GetTestByIndexId(int id)
		{
			// Indexes the array directly, so an id outside 0..Length-1 throws.
			return allTests[id];
		}

		public ModelTest[] Tests
		{
			get { return allTests; }
		}

		public int MaxBitsRequiredForSavedTestNameIndexEntry
		{
			get { return maxIndexBits; }
		}

		private void SetMaxIndexBits(int value)
		{
			maxIndexBits = value;
		}
	}
}
