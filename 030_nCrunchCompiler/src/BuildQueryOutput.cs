/*
 * Groups a build query's errors, messages and imported project file paths as plain arrays.
 */
namespace nCrunch.Compiler
{
	public class BuildQueryOutput
	{
		public string[] Errors;
		public string[] Messages;
		public string[] ImportedProjectFilePaths;
	}
}
