/*
 * Serves project XML and change tracking from projects already loaded in MSBuild's global project
 * collection, matched by full path ignoring case. For a project it returns the raw root XML plus
 * the raw XML of imported shared item files, and it subscribes the root and those files through
 * MSBuildProjectChangeEventIntegrator, reporting all of them under the main project's path.
 * Projects that aren't loaded get null data, no timestamp and no subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Build.Evaluation;
using Microsoft.Build.Construction;

using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.VSAddIn.Synchronisation;

namespace nCrunch.VSIntegration2010
{
	public class VS2010BuildProjectDataProxy : IMSBuildProjectDataProxy
	{
		/// <summary>
		/// The callback runs on the calling thread before this method returns; it gets null when
		/// the project isn't loaded or reading its XML throws.
		/// </summary>
		public void GetBuildXmlForProjectASync(FilePath projectFilePath, Action<FilePath, BuildXml> callback)
		{
			string xml;
			InMemoryBuildImport[] imports = null;

			try
			{
				var project = getProject(projectFilePath);
				if (project == null)
				{
					callback(projectFilePath, null);
					return;
				}

				xml = project.Xml.RawXml;
				imports = GetSharedProjectItemsXml(projectFilePath, project);
			}
			// ReSharper disable once EmptyGeneralCatchClause
			catch
			{
				callback(projectFilePath, null);
				return;
			}

			// Outside the try, so an exception from the callback itself reaches the caller.
			callback(projectFilePath, new BuildXml(xml, imports));
		}

		public bool SupportsProject(FilePath projectFilePath)
		{
			return getProject(projectFilePath) != null;
		}

		public DateTime? GetTimeLastChangedForProject(FilePath projectFilePath)
		{
			return getProject(projectFilePath)?.Xml.TimeLastChanged;
		}

		public static InMemoryBuildImport[] GetSharedProjectItemsXml(FilePath projectFilePath, Project project)
		{
			var sharedProjectFiles = new List<InMemoryBuildImport>();

			foreach (var sharedProject in getSharedProjects(projectFilePath, project))
				sharedProjectFiles.Add(new InMemoryBuildImport(FilePath.FromAbsolutePath(sharedProject.FullPath), sharedProject.RawXml));

			return sharedProjectFiles.ToArray();
		}

		private static IList<ProjectRootElement> getSharedProjects(FilePath projectFilePath, Project project)
		{
			var results = new List<ProjectRootElement>();
			foreach (var import in project.Imports)
			{
				var importPath = FilePath.FromAbsolutePath(import.ImportedProject.FullPath);
				// An import counts as shared when the file ends in .projitems, or, with
				// AllowSharedProjectAttributeInspection set, when its Label compares equal to
				// Shared; files under either Program Files folder are then dropped.
				if (importPath.HasExtension("projitems") || (AllowSharedProjectAttributeInspection && import.ImportedProject.Label.CompareCaseInsensitive("Shared")))
					if (!isSdkProjectReference(importPath))
						results.Add(import.ImportedProject);
			}

			return results;
		}

		private static bool isSdkProjectReference(FilePath importPath)
		{
			return importPath.IsContainedInDirectory(DirectoryPath.FromSpecialFolder(Environment.SpecialFolder.ProgramFiles)) ||
			       importPath.IsContainedInDirectory(DirectoryPath.FromSpecialFolder(Environment.SpecialFolder.ProgramFilesX86));
		}

		public bool TrySubscribeToChangeEvent(FilePath projectFilePath)
		{
			var project = getProject(projectFilePath);
			// A project that isn't loaded reports success without subscribing or being recorded,
			// so TryUnsubscribeFromChangeEvent later returns false for it.
			if (project == null)
				return true;
			
			try
			{
				// The property is read here and the delegate itself stored, so setting
				// ChangeEventHandler later leaves existing subscriptions on the old handler.
				MSBuildProjectChangeEventIntegrator.SubscribeToProjectChanges(project.Xml, projectFilePath, ChangeEventHandler);

				foreach (var sharedProject in getSharedProjects(projectFilePath, project))
					MSBuildProjectChangeEventIntegrator.SubscribeToProjectChanges(sharedProject, projectFilePath, ChangeEventHandler);
			}
			catch (Exception ex)
			{
				Logger.LogLine("This configuration does not support direct XML synchronisation with projects - using fallback method.  Exception was: " + ex?.ToString());
				return false;
			}

			_projectFilePathsWithSubscriptions.Add(projectFilePath);
			return true;
		}

		public bool TryUnsubscribeFromChangeEvent(FilePath projectFilePath)
		{
			if (!_projectFilePathsWithSubscriptions.Contains(projectFilePath))
				return false;

			MSBuildProjectChangeEventIntegrator.UnsubscribeFromProjectChanges(projectFilePath);
			_projectFilePathsWithSubscriptions.Remove(projectFilePath);

			return true;
		}

		/// <summary>
		/// Static, so all instances share one handler even though it is set through an instance
		/// property.
		/// </summary>
		private static Action<FilePath> _changeEventHandler;

		public Action<FilePath> ChangeEventHandler
		{
			get { return _changeEventHandler; }
			set { _changeEventHandler = value; }
		}

		public void UnsubscribeFromAllChangeEvents()
		{
			MSBuildProjectChangeEventIntegrator.UnsubscribeFromAllProjectChanges();
		}

		public static bool AllowSharedProjectAttributeInspection;

		private HashSet<FilePath> _projectFilePathsWithSubscriptions = new HashSet<FilePath>();

		private Project getProject(FilePath projectFilePath)
		{
			return ProjectCollection.GlobalProjectCollection.LoadedProjects.FirstOrDefault(p => string.Compare(p.FullPath, projectFilePath.AbsolutePath, true) == 0);
		}
	}
}
