/*
 * Entry point that passes command-line arguments unchanged to TaskRunnerProgram.Main.
 */
namespace NCrunch.TaskRunner40.x64 
{
    public class Program
    {
        public static void Main(string[] args)
        {
            NCrunch.TaskRunner.TaskRunnerProgram.Main(args);
        }
    }
}
