/*
 * Requests build XML for a batch of projects asynchronously and, after every callback has arrived,
 * publishes one event listing each project with its XML. A counter set to the batch size is
 * decremented under a lock in each callback, and the one that reaches zero publishes; an empty
 * batch publishes an empty event at once.
 */
namespace nCrunch.VSAddIn
{
	using System.Collections.Generic;
	using Client.Synchronisation;
	using Client.Synchronisation.SynchronisationEvents;
	using Common;
	using Common.EventPiping;
	using Common.IO;
	using Compiler;
	using VisualStudio.Synchronisation;

	public class ProjectXmlBulkLoader
	{
		private int remainingProjects;
		readonly IMSBuildProjectDataProxy buildDataProxy;
		readonly VisualStudioVersion visualStudioVersion;
		private IDictionary<FilePath, BuildXml> loadedXml = new Dictionary<FilePath, BuildXml>();

		public ProjectXmlBulkLoader(IMSBuildProjectDataProxy dataProxy, VisualStudioVersion vsVersion)
		{
			this.visualStudioVersion = vsVersion;
			this.buildDataProxy = dataProxy;
		}

		public void LoadXmlForProjects(FilePath[] projectFilePaths)
		{
			// Set before any request goes out, so a callback that completes straight away still
			// sees the full count.
			remainingProjects = projectFilePaths.Length;

			if (projectFilePaths.Length == 0)
				EventRouter.Publish(new DteProjectsAddedWithBuildXmlEvent(new DteProject[0], visualStudioVersion));
			else
				foreach (FilePath filePath in projectFilePaths)
					buildDataProxy.GetBuildXmlForProjectASync(filePath, OnBuildXmlCompleted);
		}

		private void OnBuildXmlCompleted(FilePath projectFile, BuildXml buildXml)
		{
			lock (loadedXml)
			{
				// Keyed by path, so a null XML is still stored and counted; for the input [A, A]
				// the count drops from 2 to 0 but only one entry is published.
				loadedXml[projectFile] = buildXml;
				remainingProjects--;

				if (remainingProjects == 0)
					PublishLoadedXml();
			}
		}

		private void PublishLoadedXml()
		{
			var listOfDteProjects = new List<DteProject>();
			foreach (var p in loadedXml)
				listOfDteProjects.Add(new DteProject(p.Key, p.Value, false));

			EventRouter.Publish(new DteProjectsAddedWithBuildXmlEvent(listOfDteProjects, visualStudioVersion));
		}
	}
}
