namespace NCrunch.TaskRunner40.x86
{
    /// <summary>
    /// Provides the entry for task execution on .NET 4.0
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Entry point only; all behaviour lives in the shared task-runner program.
        /// </summary>
        public static void Main(string[] args)
        {
            TaskRunner.TaskRunnerProgram.Main(args);
        }
    }
}
