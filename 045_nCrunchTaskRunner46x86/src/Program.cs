/*
 * Passes the command-line arguments unchanged to the task runner's own Main method, which handles
 * all of the work.
 */
namespace nCrunch.TaskRunner46.x86
{
    public class Program
	{
        public static void Main(string[] args)
        {
            NCrunch.TaskRunner.TaskRunnerProgram.Main(args);
        }
    }
}
