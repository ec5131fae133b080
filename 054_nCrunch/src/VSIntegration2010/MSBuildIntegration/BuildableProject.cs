/*
 * Wraps an MSBuild evaluation project that is loaded from an XML string, edited in memory, then
 * saved to a path and built. Initialise must run first, because the other methods use _project.
 * Each build replaces _logger, so the output text and messages reflect only the latest build, and
 * before any build the output text is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Build.Evaluation;
using Microsoft.Build.Framework;
using nCrunch.Compiler;
using nCrunch.Compiler.BuildDataExtraction;

namespace nCrunch.VSIntegration2010.MSBuildIntegration
{
	public class BuildableProject : IBuildableProject
	{
		private Microsoft.Build.Evaluation.Project _project;
		private string _snapshotComponentName;
		private MemoryBuildLogger _logger;

		public FrameworkVersion BuildProcessFrameworkVersion
		{
			get
			{
				return FrameworkVersion.V4_0;
			}
		}

		public void Initialise(string buildXml, string snapshotComponentName)
		{
			// MSBuild exposes environment variables as properties, so clearing Platform for the
			// whole process keeps an inherited value out of the evaluation.
			Environment.SetEnvironmentVariable("Platform", null);

			_snapshotComponentName = snapshotComponentName;
			var projectCollection = new ProjectCollection();
			// A fresh ProjectCollection per call keeps this project apart from others, and
			// IgnoreMissingImports lets it load when imported files are absent.
			_project = new Microsoft.Build.Evaluation.Project(XmlReader.Create(new StringReader(buildXml)), null, null, projectCollection, ProjectLoadSettings.IgnoreMissingImports);
		}

		public void SetGlobalProperty(string propertyName, string propertyValue)
		{
			_project.SetGlobalProperty(propertyName, propertyValue);
		}

		public void RemoveProperties(string propertyName)
		{
			//We have to ToList this to ensure the collection is actually evaluated
			var allProperties = _project.AllEvaluatedProperties.ToList();
			// Only properties defined in this project's own XML are removed. The filter walks the
			// copied list, so removing them in the loop does not disturb the sequence being read.
			var propertiesToRemove = allProperties.Where(p => p.Name == propertyName && !p.IsImported);

			foreach(var property in propertiesToRemove)
				_project.RemoveProperty(property);
		}

		public void RemoveItems(string itemName)
		{
			//We have to ToList this to ensure the collection is actually evaluated
			var allItems = _project.AllEvaluatedItems.ToList();

			var itemsToRemove = allItems.Where(i => i.ItemType == itemName && !i.IsImported);
			foreach(var item in itemsToRemove)
				_project.RemoveItem(item);
		}

		public void AddComponentReferences(IEnumerable<BuildAssemblyReference> references)
		{
			foreach(var reference in references)
			{
				// Metadata is passed only when the reference carries some; otherwise a bare
				// Reference item holding just the path is added.
				if(reference.Properties.Count > 0)
					_project.AddItem("Reference", reference.Path, reference.Properties);
				else
					_project.AddItem("Reference", reference.Path);
			}
		}

		public string GetBuildOutputText()
		{
			if(_logger == null)
				return string.Empty;

			return _logger.GetBuildOutputText();
		}

		public IList<string> GetBuildMessages()
		{
			// Reads _logger without a check, so it needs a prior build.
			return _logger.Messages;
		}

		public BuildQueryOutput GetOutputFromTarget(string projectFilePath, string targetName)
		{
			_project.Save(projectFilePath);

			_logger = new MessageCapturingLogger{ Verbosity = LoggerVerbosity.Minimal };

			_project.Build(targetName, new ILogger[] { _logger });

			// The cast holds because _logger was just set to a MessageCapturingLogger.
			var messageCapturingLogger = (MessageCapturingLogger)_logger;

			return new BuildQueryOutput
				   {
				   		Messages = messageCapturingLogger.MessageOutput.ToArray(),
				   		Errors = messageCapturingLogger.ErrorOutput.ToArray()
				   };
		}

		public void SetPreBuildTarget(string targetName)
		{
			// As a global property this overrides any CoreBuildDependsOn in the project; for
			// target X the whole value becomes "AfterNCrunchBeforeBuild;X".
			SetGlobalProperty("CoreBuildDependsOn", "AfterNCrunchBeforeBuild;" + targetName);
		}

		public bool SupportsPerformanceMeasurement { get { return true; } }

		public IList<string> GetImportedProjectList()
		{
			var imports = _project.Imports;
			return imports.Select(i => i.ImportedProject.FullPath).ToList();
		}

		public IList<CrunchCompilerError> Build(string projectFilePath, bool verboseLogging)
		{
			_project.Save(projectFilePath);

			_logger = new MemoryBuildLogger(_snapshotComponentName) { Verbosity = verboseLogging ? LoggerVerbosity.Detailed : LoggerVerbosity.Minimal };

			_project.Build(_logger);

			return _logger.Errors;
		}

		public IList<string> GetAllBuildPropertyValues(string buildPropertyName)
		{
			// AllEvaluatedProperties can hold several entries with one name, so this may return
			// several values, or none.
			var buildProperties = _project.AllEvaluatedProperties.Where(p => p.Name == buildPropertyName);
			return buildProperties.Select(p => p.EvaluatedValue).ToList();
		}
	}
}
