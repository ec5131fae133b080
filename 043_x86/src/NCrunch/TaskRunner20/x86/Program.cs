/*
 * Entry point that passes its command-line arguments unchanged to TaskRunnerProgram.Main.
 */
using NCrunch.TaskRunner;

namespace NCrunch.TaskRunner20.x86
{
    public class Program
    {
        private static void Main(string[] args)
        {
            TaskRunnerProgram.Main(args);
        }
    }
}
