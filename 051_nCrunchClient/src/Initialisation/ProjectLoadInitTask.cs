/*
 * Turns one project file's build XML into snapshot components on a queue worker and passes them,
 * with the project path, to the completion handler. A load failure is turned into a single
 * placeholder component carrying the error, so the handler still receives something for the
 * project.
 */
using System;
using nCrunch.Client.ComponentLoader;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core;

namespace nCrunch.Client.Initialisation
{
	public class ProjectLoadInitTask : InitQueueTask
	{
		private readonly FilePath _projectFilePath;
		private readonly BuildXml _projectXml;
		private readonly FilePath _solutionFilePath;
		private readonly string[] _snapshotAdditionalFilesToInclude;
		private readonly bool _isLoadedFromFile;
		private readonly IDEDescriptor _ideDescriptor;
		private SnapshotComponent[] _components;
		private Action<FilePath, SnapshotComponent[]> _completionHandler;
		private readonly BuildEngineId _buildEngineId;

		public ProjectLoadInitTask(FilePath projectFilePath, BuildXml projectXml, FilePath solutionFilePath, string[] snapshotAdditionalFilesToInclude, bool isLoadedFromFile, IDEDescriptor ideDescriptor, BuildEngineId buildEngineId, Action<FilePath, SnapshotComponent[]> completionHandler)
		{
			_completionHandler = completionHandler;
			_ideDescriptor = ideDescriptor;
			_buildEngineId = buildEngineId;
			_isLoadedFromFile = isLoadedFromFile;
			_snapshotAdditionalFilesToInclude = snapshotAdditionalFilesToInclude;
			_solutionFilePath = solutionFilePath;
			_projectXml = projectXml;
			_projectFilePath = projectFilePath;
		}

		protected override bool IsSingleTask => false;

		public SnapshotComponent[] Components => _components;

		public override InitQueueTaskGroup CreateGroup(nCrunch.Client.ProgressReporting.ProgressReporter reporter)
		{
			return new InitQueueTaskGroup(reporter.BeginTask("Loading projects", nCrunch.Client.ProgressReporting.ProgressTaskReportingStyle.Fraction, LightweightColor.Colors.Cyan));
		}

		public override void Run()
		{
			// With no XML nothing is built, Components stays null and the completion handler is
			// not called.
			if (_projectXml == null)
				return;

			try
			{
				_components = ServiceLocator.Get<ISnapshotComponentFactory>().CreateComponentsFromXml(_projectFilePath, _projectXml, _solutionFilePath, _snapshotAdditionalFilesToInclude, _isLoadedFromFile, _ideDescriptor, _buildEngineId);
			}
			catch (Exception exception)
			{
				// The placeholder takes its name from the file name without extension and its
				// unique name from the project path and solution directory.
				_components = new[] {new SnapshotComponent {ProjFilePath = _projectFilePath, OriginalProjFilePathOnClient = _projectFilePath, DteName = _projectFilePath.GetExtensionlessFileName(), UniqueName = new ComponentUniqueName(_projectFilePath, _solutionFilePath.Directory), BuildEngineId = _buildEngineId}};
				_components[0].LoadErrors.Add(new ComponentLoadError {ErrorMessage = "Unable to load component: " + exception});
				// UserException is only recorded on the component; other exceptions are also
				// logged.
				if (!(exception is UserException))
					ServiceLocator.Get<IErrorHandler>().LogException(exception);
			}

			// Components without a build engine id get this task's, and every component gets this
			// task's IDE descriptor, replacing any existing one.
			foreach (var component in _components)
			{
				if (component.BuildEngineId == null)
					component.BuildEngineId = _buildEngineId;

				component.IdeDescriptor = _ideDescriptor;
			}

			// Handler receives the same array exposed through Components.
			_completionHandler(_projectFilePath, _components);
		}
	}
}
