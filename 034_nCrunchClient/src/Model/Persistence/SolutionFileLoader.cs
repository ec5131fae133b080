/*
 * Reads a solution file's text, extracts each project path with a regex, and loads each referenced
 * project file as XML into the returned LoadedSolution.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using nCrunch.Common.IO;
using nCrunch.Compiler;

namespace nCrunch.Client.Model.Persistence
{
	public class SolutionFileLoader
	{
		public LoadedSolution LoadSolution(FilePath solutionFilename)
		{
			var content = solutionFilename.ReadContentAsString();
			var projects = LoadProjectFiles(solutionFilename.Directory, content);
			
			return new LoadedSolution(solutionFilename.RemoveExtension(), projects);
		}	

		private IList<LoadedProject> LoadProjectFiles(DirectoryPath solutionRoot, string content)
		{
			// The lookbehind skips the type and name fields, so Project("{X}") = "App",
			// "App\App.csproj" yields App\App.csproj without its quotes.
			var r = new Regex(@"(?<=Project\(""[^""]*""\)\s*=\s*""[^""]*""\s*,\s*"")[^""]*");

			var projects = new List<LoadedProject>();
			foreach (Match match in r.Matches(content))
			{
				var projectPath = FilePath.FromAbsoluteOrRelativePath(match.Value, solutionRoot);
				// A missing or malformed project file throws here, which stops the whole solution
				// load.
				var buildFileContent = XDocument.Load(projectPath.AbsolutePath);
				
				projects.Add(new LoadedProject(projectPath, new BuildXml(buildFileContent.ToString())));
			}
			
			return projects;
		}
	}
}
