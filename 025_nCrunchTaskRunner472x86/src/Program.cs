/*
 * Process entry point that hands all command-line arguments to TaskRunnerProgram.Main.
 */
using NCrunch.TaskRunner;

namespace nCrunch.TaskRunner472.x86
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Arguments pass through unchanged, with no checks or handling here.
            TaskRunnerProgram.Main(args);
        }
    }
}
