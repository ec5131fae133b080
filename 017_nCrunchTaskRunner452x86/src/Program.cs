/*
 * Entry point that hands its command-line arguments straight to TaskRunnerProgram.Main.
 */
namespace nCrunch.TaskRunner452.x86
{
    public class Program
    {
        public static void Main(string[] args)
        {
            NCrunch.TaskRunner.TaskRunnerProgram.Main(args);
        }
    }
}
