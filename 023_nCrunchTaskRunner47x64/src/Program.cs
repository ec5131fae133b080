/*
 * Process entry point that passes its command-line arguments unchanged to TaskRunnerProgram.Main.
 */
using NCrunch.TaskRunner;

namespace nCrunch.TaskRunner47.x64
{
    public class Program
    {
        public static void Main(string[] args)
        {
            TaskRunnerProgram.Main(args);
        }
    }
}
