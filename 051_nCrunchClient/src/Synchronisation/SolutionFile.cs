/*
 * Reads a solution file and fills ProjectFiles with the paths of the project files it lists. A
 * missing solution file gives an empty array. A .slnx file is parsed as XML, taking Project
 * elements at the root and inside nested Folder elements. Any other file is read as UTF-8 text,
 * one line at a time. In that text form, only lines that start with the Project(" prefix are used,
 * lines whose project type is ignored are skipped, and a path is kept only if it resolves and the
 * project file exists.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.Client.Synchronisation
{
	public class SolutionFile : ISolutionFile
	{
		/// <summary>
		/// Each project line in the text format starts with this; isIgnoredProjectType strips
		/// exactly this many characters before reading the type identifier.
		/// </summary>
		private const string _prefix = "Project(\"";

		public void LoadFile(FilePath solutionFilePath, IDEVersion? vsVersion)
		{
			if (!solutionFilePath.Exists())
			{
				ProjectFiles = new FilePath[0];
				return;
			}

			if (solutionFilePath.HasExtension("slnx"))
			{
				loadSlnxFile(solutionFilePath);
				return;
			}

			var lines = solutionFilePath.ReadContentAsString(Encoding.UTF8).SplitByLineEndings();
			var projectPaths = new List<FilePath>();

			foreach (var line in lines)
			{
				if (line.StartsWith(_prefix) && !isIgnoredProjectType(line, vsVersion))
				{
					// A line whose path cannot be read is skipped, and the loop goes on with the
					// next line.
					try
					{
						var projectFilePath = getProjectFilePathFromLine(solutionFilePath.Directory, line);
						if (projectFilePath != null && projectFilePath.Exists())
						{
							projectPaths.Add(projectFilePath);
						}
					}
					catch
					{
					}
				}
			}

			ProjectFiles = projectPaths.ToArray();
		}

		private void loadSlnxFile(FilePath solutionFilePath)
		{
			var content = solutionFilePath.ReadContentAsString(Encoding.UTF8);
			var document = XDocument.Parse(content);
			var projectFilePaths = new List<FilePath>();
			
			loadProjects(document.Root, projectFilePaths, solutionFilePath.Directory);
			
			ProjectFiles = projectFilePaths.ToArray();
		}
		
		/// <summary>
		/// Recursive. It adds each direct Project child's Path attribute, resolved against the
		/// solution directory, and only then descends into each Folder child, so top-level projects
		/// come before folder contents.
		/// </summary>
		private void loadProjects(XElement element, List<FilePath> projects, DirectoryPath workingDirectory)
		{
			foreach (var project in element.Elements("Project"))
			{
				projects.Add(FilePath.FromRelativePath(project.Attribute("Path").Value, workingDirectory));
			}

			foreach (var folder in element.Elements("Folder"))
			{
				loadProjects(folder, projects, workingDirectory);
			}
		}

		private bool isIgnoredProjectType(string line, IDEVersion? vsVersion)
		{
			// Drops the prefix and takes the text up to the next quote as the type identifier;
			// e.g. Project("{X}") = ... gives {X}, which is then compared with the fixed list
			// below.
			line = line.Substring(_prefix.Length);
			int identifierEnd = line.IndexOf('\"');
			string projectType = line.Substring(0, identifierEnd);

			if (projectType == "{2150E333-8FDC-42A3-9474-1A3956D46DE8}")
			{
				return true;
			}

			if (projectType == "{00D1A9C2-B5F0-4AF3-8072-F6C62B433612}")
			{
				return true;
			}

			if (projectType == "{930C7802-8A8C-48F9-8165-68863BCCD9DD}")
			{
				return true;
			}

			if (projectType == "{D954291E-2A0B-460D-934E-DC6B0785DB48}")
			{
				return true;
			}

			if (projectType == "{262852C6-CD72-467D-83FE-5EEB1973A190}")
			{
				return true;
			}

			if (projectType == "{F5034706-568F-408A-B7B3-4D38C6DB8A32}")
			{
				return true;
			}

			if (projectType == "{F088123C-0E9E-452A-89E6-6BA2F21D5CAC}")
			{
				return true;
			}

			if (projectType == "{54435603-DBB4-11D2-8724-00A0C9A8B90C}")
			{
				return true;
			}

			// This one type is ignored only when an IDE version is given and its integer value is
			// 12 or more; with a null version it is kept.
			if (vsVersion.HasValue && (int) vsVersion.Value >= 12 &&
			    projectType == "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}")
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Takes the second comma-separated field, trims spaces and quotes, and resolves it against
		/// the solution directory; e.g. Project("{X}") = "App", "src\App.csproj", "{Y}" gives
		/// src\App.csproj.
		/// </summary>
		private FilePath getProjectFilePathFromLine(DirectoryPath directory, string line)
		{
			return FilePath.FromAbsoluteOrRelativePath(line.Split(',')[1].Trim(' ', '\"'), directory);
		}

		public FilePath[] ProjectFiles { get; private set; }
	}
}
