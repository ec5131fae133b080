/*
 * Entry point that passes the command-line arguments unchanged to TaskRunnerProgram.Main.
 */
namespace nCrunch.TaskRunner471.x86
{
    public class Program
    {
        public static void Main(string[] args)
        {
            NCrunch.TaskRunner.TaskRunnerProgram.Main(args);
        }
    }
}
