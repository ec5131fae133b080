/*
 * Entry point that passes its command-line arguments unchanged to the shared task runner's Main.
 */
namespace nCrunch.TaskRunner461.x64
{
    public class Program
    {
        public static void Main(string[] args)
        {
            NCrunch.TaskRunner.TaskRunnerProgram.Main(args);
        }
    }   
}
