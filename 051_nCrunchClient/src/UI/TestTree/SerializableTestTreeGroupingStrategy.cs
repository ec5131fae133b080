/*
 * Lets a grouping strategy pass through the custom serializer. It writes a presence flag and then
 * the strategy's assembly-qualified type name, and on reading it recreates the strategy through
 * its parameterless constructor, so only the type is preserved.
 */
using System;
using nCrunch.Client.UI.TestTree.GroupingStrategies;
using nCrunch.Common.Serialization;

namespace nCrunch.Client.UI.TestTree
{
	public class SerializableTestTreeGroupingStrategy : ISelfSerializable
	{
		public SerializableTestTreeGroupingStrategy(TestTreeGroupingStrategy groupingStrategy)
		{
			GroupingStrategy = groupingStrategy;
		}

		public TestTreeGroupingStrategy GroupingStrategy { get; private set; }

		public void Serialize(SerializationContext context)
		{
			if (GroupingStrategy == null)
			{
				// A false flag stands for null. Deserialize reads the same flag and leaves
				// GroupingStrategy null.
				context.Writer.Write(false);
				return;
			}

			context.Writer.Write(true);
			context.Serializer.SerializeKnownType<string>(context, GroupingStrategy.GetType().AssemblyQualifiedName);
		}

		public void Deserialize(DeserializationContext context)
		{
			if (!context.Reader.ReadBoolean())
				return;

			var strategyType = context.Serializer.DeserializeKnownType<string>(context);
			// Fails if the type cannot be resolved or has no parameterless constructor.
			GroupingStrategy = (TestTreeGroupingStrategy)Activator.CreateInstance(Type.GetType(strategyType));
		}

		public override string ToString() => GroupingStrategy.ToString();
	}
}
