/*
 * Carries a TestFrameworkSelection across the grid by sending only framework names. On the
 * receiving side, ITestFrameworkDescriptionManager turns each name back into a description. The
 * wire form is a presence flag followed by two count-prefixed name lists: dynamic-analysis
 * frameworks first, then static-analysis frameworks. Deserialize reads them back in that same
 * order.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Buffering;
using nCrunch.Common.Serialization;
using nCrunch.Core.TestManagement;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;

namespace nCrunch.Core
{
    /// <summary>
    /// This API object is used by the grid to coordinate framework support requirements
    /// </summary>
    [RequiresTypeForSerialization(typeof(string))]
    public class GridTransferrableTestFrameworkSelection : ISelfSerializable
    {
        public GridTransferrableTestFrameworkSelection(TestFrameworkSelection selection)
        {
            Selection = selection;
        }

        public void Deserialize(DeserializationContext context)
        {
            // A false flag means the sender had no selection, so Selection keeps whatever value it
            // already had.
            if (!context.Reader.ReadBoolean())
                return;

            Selection = new TestFrameworkSelection(
                deserializeDescriptions(context.Reader),
                deserializeDescriptions(context.Reader));
        }

        private static IList<TestFrameworkDescription> deserializeDescriptions(BufferReader reader)
        {
            var numberOfFrameworks = reader.ReadInt32();
            // A count of 3 preallocates three slots and reads exactly three names; a negative
            // count would make the List constructor throw.
            var result = new List<TestFrameworkDescription>(numberOfFrameworks);

            while (numberOfFrameworks > 0)
            {
                var frameworkName = reader.ReadString();

                result.Add(ServiceLocator.Get<ITestFrameworkDescriptionManager>().GetDescriptionForFramework(frameworkName));

                numberOfFrameworks--;
            }

            return result;
        }

        public void Serialize(SerializationContext context)
        {
            // Writing a single false lets Deserialize skip both lists.
            if (Selection == null)
            {
                context.Writer.Write(false);
                return;
            }

            context.Writer.Write(true);

            serializeFrameworkNames(context.Writer, Selection.FrameworksRequiringDynamicAnalysis);
            serializeFrameworkNames(context.Writer, Selection.FrameworksRequiringStaticAnalysis);
        }

        private void serializeFrameworkNames(BufferWriter writer, IList<TestFrameworkDescription> descriptions)
        {
            // The count goes first so the reader knows how many names follow.
            writer.Write(descriptions.Count);

            foreach (var description in descriptions)
                writer.Write(description.FrameworkName);
        }

        public TestFrameworkSelection Selection { get; private set; }
    }
}
