/*
 * Entry point that hands its command-line arguments unchanged to TaskRunnerProgram.Main.
 */
namespace nCrunch.TaskRunner40.x86
{
    public class Program
    {
        public static void Main(string[] args)
        {
            TaskRunner.TaskRunnerProgram.Main(args);
        }
    }
}
