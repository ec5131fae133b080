/*
 * Process entry point that passes its command-line arguments unchanged to another Main method.
 */
namespace nCrunch.TaskRunner462.x86
{
    public class Program
    {
        public static void Main(string[] args)
        {
            NCrunch.TaskRunner.TaskRunnerProgram.Main(args);
        }
    }
}
