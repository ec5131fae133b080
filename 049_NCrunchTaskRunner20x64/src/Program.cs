/*
 * Entry point that forwards its command-line arguments unchanged to TaskRunnerProgram.Main.
 */
using NCrunch.TaskRunner;

namespace NCrunch.TaskRunner20.x64
{
    public class Program
    {
        private static void Main(string[] args)
        {
            TaskRunnerProgram.Main(args);
        }
    }
}
