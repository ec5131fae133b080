/*
 * Entry point that passes its command-line arguments unchanged to TaskRunnerProgram.Main.
 */
namespace nCrunch.TaskRunner45.x64
{
    public class Program
    {
        public static void Main(string[] args)
        {
            NCrunch.TaskRunner.TaskRunnerProgram.Main(args);
        }
    }
}
