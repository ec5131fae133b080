// STAND-IN for Visual Studio's project system (CPS, Microsoft.VisualStudio.ProjectSystem), which no package serves.
// Only what 031's CpsProjectIntegrator calls: the project service and its loaded projects, each over an MSBuild
// project of one ProjectCollection, and a read lock around the work done with those projects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Build.Evaluation;

namespace Microsoft.VisualStudio.ProjectSystem
{
	public enum ProjectServiceThreadingModel
	{
		Multithreaded
	}

	public interface IProjectServiceAccessor
	{
		IProjectService GetProjectService(ProjectServiceThreadingModel threadingModel);
	}

	public interface IProjectService
	{
		IEnumerable<UnconfiguredProject> LoadedUnconfiguredProjects { get; }
		IProjectServices Services { get; }
	}

	public interface IProjectServices
	{
		IProjectLockService ProjectLockService { get; }
	}

	/// <summary>
	/// A project as loaded, before a configuration is chosen.
	/// </summary>
	public interface UnconfiguredProject
	{
		string FullPath { get; }
		IProjectService ProjectService { get; }
		Task<ConfiguredProject> GetSuggestedConfiguredProjectAsync();
	}

	public interface UnconfiguredProjectAdvanced
	{
		/// <summary>
		/// Raised when the project's file is about to change (here: when its XML changes in the collection).
		/// </summary>
		event EventHandler ChangingProjectFile;
	}

	/// <summary>
	/// A project in one configuration.
	/// </summary>
	public interface ConfiguredProject
	{
	}

	/// <summary>
	/// The service that owns the loaded projects: one MSBuild ProjectCollection, a project for each file loaded.
	/// </summary>
	public class ProjectService : IProjectService, IProjectServices, IProjectServiceAccessor
	{
		private readonly List<LoadedProject> _projects = new List<LoadedProject>();

		public ProjectService(ProjectCollection projectCollection)
		{
			ProjectCollection = projectCollection;
			ProjectLockService = new ProjectLockService();
		}

		public ProjectCollection ProjectCollection { get; }

		public IProjectLockService ProjectLockService { get; }

		public IProjectServices Services => this;

		public IEnumerable<UnconfiguredProject> LoadedUnconfiguredProjects
		{
			get
			{
				lock (_projects)
					return _projects.ToArray();
			}
		}

		public IProjectService GetProjectService(ProjectServiceThreadingModel threadingModel)
		{
			return this;
		}

		public UnconfiguredProject LoadProject(string projectFilePath)
		{
			var project = new LoadedProject(this, ProjectCollection.LoadProject(projectFilePath));
			lock (_projects)
				_projects.Add(project);
			return project;
		}
	}

	/// <summary>
	/// One loaded project; it has a single configuration, the MSBuild project as evaluated.
	/// </summary>
	internal class LoadedProject : UnconfiguredProject, UnconfiguredProjectAdvanced, ConfiguredProject
	{
		private readonly ProjectService _projectService;

		public LoadedProject(ProjectService projectService, Project project)
		{
			_projectService = projectService;
			Project = project;
			projectService.ProjectCollection.ProjectXmlChanged += projectXmlChanged;
		}

		public Project Project { get; }

		public string FullPath => Project.FullPath;

		public IProjectService ProjectService => _projectService;

		public event EventHandler ChangingProjectFile;

		public Task<ConfiguredProject> GetSuggestedConfiguredProjectAsync()
		{
			return Task.FromResult<ConfiguredProject>(this);
		}

		private void projectXmlChanged(object sender, ProjectXmlChangedEventArgs e)
		{
			if (e.ProjectXml == Project.Xml)
				ChangingProjectFile?.Invoke(this, EventArgs.Empty);
		}
	}
}
