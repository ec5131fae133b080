using System.Text;

namespace nCrunch.TestRuntime
{
    /// <summary>
    /// Sizes the shared execution map of one component. It travels to child processes in an
    /// environment variable as "mappingId,lines,classes", with ':' between specifications.
    /// </summary>
    public class ExecutionMapSpecification
    {
        public ExecutionMapSpecification(int componentMappingId, int numberOfSourceLines, int numberOfClasses)
        {
            ComponentMappingId = componentMappingId;
            NumberOfSourceLines = numberOfSourceLines;
            NumberOfClasses = numberOfClasses;
        }

        public int ComponentMappingId { get; }
        public int NumberOfSourceLines { get; }
        public int NumberOfClasses { get; }

        public void Write(StringBuilder builder)
        {
            builder.Append(ComponentMappingId).Append(',').Append(NumberOfSourceLines).Append(',').Append(NumberOfClasses);
        }

        public static ExecutionMapSpecification Read(string value)
        {
            var fields = value.Split(',');
            return new ExecutionMapSpecification(int.Parse(fields[0]), int.Parse(fields[1]), int.Parse(fields[2]));
        }
    }
}
