/*
 * Shared event announcing a new grouping strategy. It stores the strategy in a serializable
 * wrapper, which the attribute declares for serialization. The summary is the strategy's text.
 */
using nCrunch.Client.UI.TestTree.GroupingStrategies;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Serialization;

namespace nCrunch.Client.UI.TestTree
{
	[RequiresTypeForSerialization(typeof(SerializableTestTreeGroupingStrategy))]
	public class TestTreeGroupingChangedEvent : SharedEvent
	{
		private readonly SerializableTestTreeGroupingStrategy _newStrategy;

		public TestTreeGroupingChangedEvent(TestTreeGroupingStrategy newStrategy)
		{
			_newStrategy = new SerializableTestTreeGroupingStrategy(newStrategy);
		}

		public TestTreeGroupingStrategy NewStrategy => _newStrategy.GroupingStrategy;

		/// <summary>
		/// Throws if the strategy is null, because the wrapper's value is used directly.
		/// </summary>
		protected override string GetEventSummary() => NewStrategy.ToString();
	}
}
