/*
 * Process entry point that passes its command-line arguments straight to TaskRunnerProgram.Main.
 */
namespace nCrunch.TaskRunner451.x86
{
    public class Program
    {
        public static void Main(string[] args)
        {
            NCrunch.TaskRunner.TaskRunnerProgram.Main(args);
        }
    }
}
