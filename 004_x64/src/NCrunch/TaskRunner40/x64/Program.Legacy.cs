/*
 * Entry point that passes its command-line arguments unchanged to TaskRunnerProgram.Main.
 */
using nCrunch.TaskRunner;

namespace nCrunch.TaskRunner40.x64
{
    public class Program
    {
        public static void Main(string[] args)
        {
            TaskRunnerProgram.Main(args);
        }
    }
}
