/*
 * Entry point that passes its command-line arguments unchanged to TaskRunnerProgram.Main.
 */
using NCrunch.TaskRunner;

namespace nCrunch.TaskRunner461.x86
{
    public class Program
    {
        public static void Main(string[] args)
        {
            TaskRunnerProgram.Main(args);
        }
    }
}
