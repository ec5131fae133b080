/*
 * Shared event carrying one or more projects with their build XML, plus the IDE descriptor and
 * build engine id. SolutionFileSynchroniser raises it with projects it reads from disk.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler;

namespace nCrunch.Client.Synchronisation.SynchronisationEvents
{
	public class DteProjectsAddedWithBuildXmlEvent : RiderSharedEvent
	{
		private readonly DteProject[] _projects;

		/// <summary>
		/// ToArray copies the sequence, so later changes to the caller's collection do not reach
		/// the event.
		/// </summary>
		public DteProjectsAddedWithBuildXmlEvent(IEnumerable<DteProject> projects, IDEDescriptor ideDescriptor, BuildEngineId buildEngineId)
		{
			_projects = projects.ToArray();
			IdeDescriptor = ideDescriptor;
			BuildEngineId = buildEngineId;
		}

		public DteProjectsAddedWithBuildXmlEvent(FilePath projectFilePath, BuildXml projectXml, IDEDescriptor ideDescriptor, BuildEngineId buildEngineId)
		{
			// Wraps a single project marked as not loaded from file, unlike the projects the
			// solution synchroniser reads from disk.
			_projects = new[] { new DteProject(projectFilePath, projectXml, isLoadedFromFile: false) };
			IdeDescriptor = ideDescriptor;
			BuildEngineId = buildEngineId;
		}

		public DteProject[] Projects
		{
			get { return _projects; }
		}

		public IDEDescriptor IdeDescriptor { get; private set; }

		public BuildEngineId BuildEngineId { get; private set; }

		protected override string GetEventSummary()
		{
			// The summary is the IDE version as an integer, a CRLF, and then the extensionless
			// names of the projects that have a path, joined with commas; e.g. a value of 3 gives
			// "3\r\nApp,Tests".
			return ((int) IdeDescriptor.IdeVersion) + "\r\n" + _projects.Where(x => x.ProjectFilePath != null).Select(x => x.ProjectFilePath.GetExtensionlessFileName()).Delimit(",");
		}
	}
}
