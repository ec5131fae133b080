/*
 * Program entry point passes its command-line arguments unchanged to
 * TaskRunner.TaskRunnerProgram.Main.
 */
namespace nCrunch.TaskRunner20.x86
{
    public class Program
    {
        static void Main(string[] args)
        {
            TaskRunner.TaskRunnerProgram.Main(args);
        }
    }
}
