/*
 * Forwards the process's command-line arguments, unchanged, to another program's Main method.
 */
namespace nCrunch.TaskRunner47.x86
{
    public class Program
    {
        public static void Main(string[] args)
        {
            NCrunch.TaskRunner.TaskRunnerProgram.Main(args);
        }
    }
}
