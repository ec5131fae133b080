/*
 * Exposes a solution's path, name and open state, and looks up its projects by file path, by
 * unique name or all at once.
 */
using System.Collections.Generic;
using nCrunch.Common.IO;
using nCrunch.Common;

namespace nCrunch.Client.Synchronisation
{
	public interface ISolution
	{
		FilePath SolutionFilePath { get; }

		IEnumerable<ConfigurableProject> GetProjectsByFilePath(FilePath projectFilePath);

		/// <summary>
		/// Returns a sequence, like the lookup by file path, so callers handle zero or several
		/// matches.
		/// </summary>
		IEnumerable<ConfigurableProject> GetProjectByUniqueName(ComponentUniqueName uniqueName);

		IEnumerable<ConfigurableProject> GetAllProjects();

		string Name { get; }

		void OnConfigurationChanged();

		bool IsOpen { get; }
	}
}
