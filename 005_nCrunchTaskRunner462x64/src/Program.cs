/*
 * Process entry point that forwards its command-line arguments directly to
 * NCrunch.TaskRunner.TaskRunnerProgram.Main.
 */
namespace nCrunch.TaskRunner462.x64
{
	public class Program
	{
		public static void Main(string[] args)
		{
			NCrunch.TaskRunner.TaskRunnerProgram.Main(args);
		}
	}
}
