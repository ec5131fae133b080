/*
 * Tracks one component's build and analysis state for the UI and turns it into a status and a text
 * summary. The UpdateStateFrom… methods take build and analysis events, keep the primary build and
 * analysis outputs, and store each grid node's build output in one map. The status is derived from
 * those outputs through updateStatus. ConstructStateSummary reads the same fields. It writes a
 * per-node comparison when the nodes disagree, and otherwise writes the primary output's errors,
 * load errors and analysis failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Compiler.Workspacing;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.WorkspaceManagement;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model
{
	public class UIComponentState
	{
		private BuildOutput primaryBuildOutput;
		private GridNodeId primaryBuildNodeId;
		private AnalysisOutput analysisOutput;
		private GridNodeId analysisNodeId;
		private UIComponentStatus status;
		private TimeSpan buildTime;
		private TimeSpan cumulativeBuildTime;
		private DateTime? lastBuilt;
		/// <summary>
		/// Holds the latest build output per grid node. It is cleared on each primary build
		/// completion, so it spans that build and any later node results.
		/// </summary>
		private IDictionary<GridNodeId, BuildOutput> buildOutputByNodeId = new Dictionary<GridNodeId, BuildOutput>();

		public UIComponentStatus Status => status;
		private void setStatus(UIComponentStatus newStatus) { status = newStatus; }

		public TimeSpan BuildTime
		{
			get => buildTime;
			private set => buildTime = value;
		}

		public TimeSpan CumulativeBuildTime
		{
			get => cumulativeBuildTime;
			private set => cumulativeBuildTime = value;
		}

		public DateTime? LastBuilt
		{
			get => lastBuilt;
			private set => lastBuilt = value;
		}

		public GridNodeId PrimaryBuildNodeId => primaryBuildNodeId;

		/// <summary>
		/// The three failure states and the three success states are disjoint. Any other status,
		/// such as NotBuilt or BuildingForFirstTime, satisfies neither.
		/// </summary>
		public bool IsFailureStatus => Status == UIComponentStatus.BuildFailed || Status == UIComponentStatus.LastBuildFailedAndOutOfDate || Status == UIComponentStatus.LastBuildFailedAndRebuilding;

		public bool IsSuccessStatus => Status == UIComponentStatus.BuildSuccessful || Status == UIComponentStatus.LastBuildSuccessfulAndOutOfDate || Status == UIComponentStatus.LastBuildSuccessfulAndRebuilding;

		public void ForceState(UIComponentStatus newStatus, TimeSpan buildTime, GridNodeId primaryBuildNodeId)
		{
			// Sets the cumulative time to this one build time, so later primary builds add onto
			// it.
			this.setStatus(newStatus); this.BuildTime = buildTime; this.cumulativeBuildTime = buildTime; this.primaryBuildNodeId = primaryBuildNodeId;
		}

		public void UpdateStateFromAnalysisStarted(Client.Processing.AnalysisStartedEvent analysisStartedEvent)
		{
			if (analysisStartedEvent is Client.Processing.PrimaryAnalysisStartedEvent)
				updateStatus(UIComponentStatus.BuildingForFirstTime);
		}

		public void UpdateStateFromAnalysisAborted()
		{
			updateStatus(UIComponentStatus.NotBuilt);
		}

		public void UpdateStateFromAnalysisCompleted(Client.Processing.AnalysisCompletedEvent analysisCompletedEvent)
		{
			if (analysisCompletedEvent is Client.Processing.PrimaryAnalysisCompletedEvent) {
				// A successful analysis still yields BuildFailed if the stored primary build
				// output has build or workspace errors.
				updateStatus(analysisCompletedEvent.AnalysisSuccessful && !isBuildFailure() ? UIComponentStatus.BuildSuccessful : UIComponentStatus.BuildFailed);
				analysisOutput = analysisCompletedEvent.AnalysisOutput;
				analysisNodeId = analysisCompletedEvent.GridNode;
			}
		}

		public void UpdateStateFromBuildStarted(Client.Processing.BuildStartedEvent buildStartedEvent)
		{
			if (buildStartedEvent is Client.Processing.PrimaryBuildStartedEvent)
				updateStatus(UIComponentStatus.BuildingForFirstTime);
		}

		public void UpdateStateFromBuildCompleted(Client.Processing.BuildCompletedEvent buildCompletedEvent)
		{
			// An unsuccessful build with no errors recorded gets a synthetic error added to its
			// output. This makes isBuildFailure report it as failed, both here and in later
			// summaries.
			if (!buildCompletedEvent.WasSuccessful && !isBuildFailure(buildCompletedEvent.BuildOutput))
			{
				buildCompletedEvent.BuildOutput.BuildErrors.Add(new ProjectBuildMessage { ErrorText = "Build failed due to parse error" });
			}

			if (buildCompletedEvent is Client.Processing.PrimaryBuildCompletedEvent)
			{
				// Results stored from earlier nodes are dropped, so the status below reflects only
				// this primary build and nodes reported after it.
				buildOutputByNodeId.Clear();

				BuildTime = buildCompletedEvent.BuildOutput.BuildTime;
				// Accumulates across primary builds; for example, 2s then 3s gives a cumulative
				// 5s.
				CumulativeBuildTime = CumulativeBuildTime + BuildTime;
				primaryBuildOutput = buildCompletedEvent.BuildOutput;
				primaryBuildNodeId = buildCompletedEvent.GridNode;
				LastBuilt = DateTime.Now;
			}

			buildOutputByNodeId[buildCompletedEvent.GridNode] = buildCompletedEvent.BuildOutput;
			// A single failing node makes the component BuildFailed, even when the primary build
			// succeeded.
			updateStatus(buildOutputByNodeId.Any(isBuildFailure) ? UIComponentStatus.BuildFailed : UIComponentStatus.BuildSuccessful);
		}

		public void ConstructStateSummary(ILinkedOutputText text, SnapshotComponent component)
		{
			if (hasMultipleDistinctGridBuildResults())
				writeDistributedBuildFailures(text, component);
			else
				constructStateSummary(text, component);
		}

		private bool hasMultipleDistinctGridBuildResults()
		{
			// True only when at least two nodes reported and they disagree, with at least one
			// failing and at least one succeeding. That guarantees both calls in
			// writeDistributedBuildFailures find a match.
			return buildOutputByNodeId.Values.Count > 1 && !buildOutputByNodeId.Values.All(isBuildFailure) && buildOutputByNodeId.Values.Any(isBuildFailure);
		}

		private void writeDistributedBuildFailures(ILinkedOutputText text, SnapshotComponent component)
		{
			text.AppendText("Build Result Difference Summary").AppendLineEnding().AppendLineEnding().AppendText("Nodes marked Errors: ");
			writeDistributedBuildResults(text, isFailure);
			text.AppendLineEnding().AppendText("Nodes marked Success: ");
			writeDistributedBuildResults(text, isSuccess);
			text.AppendLineEnding().AppendLineEnding().AppendText("Build errors/warnings from the different nodes are produced below").AppendLineEnding().AppendLineEnding();

			// Every node is listed, including successful ones, so their warnings and missing files
			// still appear.
			foreach (var output in buildOutputByNodeId)
			{
				text.AppendText(("Node " + output.Key + ":")).AppendLineEnding().AppendLineEnding();
				writeBuildResultsForSingleNode(text, component, output.Value);
			}
		}

		private void writeBuildResultsForSingleNode(ILinkedOutputText text, SnapshotComponent component, BuildOutput buildOutput)
		{
			// Workspace errors are written as plain lines before build errors, and only when the
			// output counts as a failure.
			if (isBuildFailure(buildOutput))
			{
				foreach (var error in buildOutput.WorkspaceErrors)
				{
					text.AppendText(error.Message).AppendLineEnding();
				}

				writeBuildErrors(text, buildOutput, component.ProjFilePath);
			}

			if (hasWarnings(buildOutput))
			{
				writeBuildWarnings(text, buildOutput, component.ProjFilePath);
			}

			if (hasMissingFiles(buildOutput))
			{
				text.AppendLineEnding().AppendText("Missing or corrupt reference files:").AppendLineEnding();

				foreach (var missingFile in buildOutput.MissingFiles)
				{
					text.AppendText(missingFile.AbsolutePath).AppendLineEnding();
				}

				text.AppendLineEnding().AppendText("Be sure that all of the project's dependencies have been built before building it again");
			}

			text.AppendLineEnding();
		}

		private static bool hasMissingFiles(BuildOutput buildOutput)
		{
			return buildOutput != null && buildOutput.MissingFiles.Count > 0;
		}

		private void writeDistributedBuildResults(ILinkedOutputText text, Func<KeyValuePair<GridNodeId, BuildOutput>, bool> predicate)
		{
			var buildOutputByNodeIds = buildOutputByNodeId.Where(predicate).ToArray();
			// Indexes the first match without a check. This relies on the caller having
			// established that the predicate matches at least one node.
			text.AppendText(buildOutputByNodeIds[0].Key.ToString());

			// Produces a comma-separated list, e.g. "A, B, C" for three matching nodes.
			for (int index = 1; index < buildOutputByNodeIds.Length; index++)
			{
				text.AppendText(", " + buildOutputByNodeIds[index].Key);
			}
		}

		private void constructStateSummary(ILinkedOutputText text, SnapshotComponent component)
		{
			// Which grid node supplied the build and the analysis is reported only while the grid
			// is active.
			if (ServiceLocator.Get<IClientConfig>().GridIsActive())
			{
				if (primaryBuildOutput != null)
				{
					text.AppendText(string.Format("Build from grid node {0} was used", primaryBuildNodeId)).AppendLineEnding();
				}

				if (analysisOutput != null)
				{
					text.AppendText(string.Format("Test analysis from grid node {0} was used", analysisNodeId)).AppendLineEnding();
				}
			}

			// Load errors are written before build errors, and the analysis failure message comes
			// last.
			if (isLoadFailure(component))
			{
				component.LoadErrors.Do((e) => text.AppendLine(e.Message));
			}

			if (primaryBuildOutput != null)
				writeBuildErrors(text, primaryBuildOutput, component.ProjFilePath);

			if (isAnalysisFailure())
			{
				text.AppendText("Analysis Failure Message: " + analysisOutput.FailureMessage);
			}
		}

		private void writeBuildErrors(ILinkedOutputText text, BuildOutput output, FilePath projectFilePath)
		{
			foreach (var error in output.BuildErrors)
				writeMessage(text, error, string.Empty, projectFilePath);
		}

		private void writeMessage(ILinkedOutputText text, ProjectBuildMessage message, string prefix, FilePath projectFile)
		{
			// Messages with no file get no link or path resolution, just prefix and text.
			if (message.FilePath == null)
			{
				text.AppendText(prefix + message.ErrorText).AppendLineEnding();
				return;
			}

			if (!message.Note.IsEmptyOrNull())
				text.AppendText("Note: " + message.Note).AppendLineEnding().AppendLineEnding();

			// A file inside the workspace base path is made relative to the message's own project
			// directory. Any other file is made relative to the supplied project's directory.
			var basePath = message.FilePath.IsContainedInDirectory(ServiceLocator.Get<IWorkspaceAllocator>().GetWorkspaceBasePath()) ?
				message.ProjectFilePath.Directory :
				projectFile.Directory;
			string relativeErrorFilePath = null;
			FilePath errorAbsolutePath = null;

			// A relative path exists only when both paths share a root. Otherwise
			// relativeErrorFilePath stays null and the message is written with its full path,
			// without a link.
			if (basePath.Root == message.FilePath.Root)
			{
				relativeErrorFilePath = message.FilePath.MakeRelativeTo(basePath);
				errorAbsolutePath = projectFile.Directory.GetFile(relativeErrorFilePath, false);
			}

			text.AppendText(prefix);

			if (relativeErrorFilePath.IsEmptyOrNull())
			{
				if (message.FilePath == null)
				{
					text.AppendText(message.ErrorText).AppendLineEnding();
					return;
				}

				text.AppendText(message.FilePath + ": " + message.ErrorText).AppendLineEnding();
				return;
			}

			text.AppendSourceFileNavigationLink(string.Format("{0}({1})", relativeErrorFilePath, message.Line), errorAbsolutePath, message.Line)
				.AppendText(": " + message.ErrorText).AppendLineEnding();
		}

		private void writeBuildWarnings(ILinkedOutputText text, BuildOutput output, FilePath projectFile)
		{
			if (output.BuildWarnings.Count == 0)
				return;

			// Two blank lines separate warnings from any errors written before them.
			text.AppendLineEnding().AppendLineEnding();

			foreach (var warning in output.BuildWarnings)
			{
				writeMessage(text, warning, "Warning: ", projectFile);
			}
		}

		private void updateStatus(UIComponentStatus newStatus)
		{
			// A "building" request keeps the previous outcome. For example, BuildFailed becomes
			// LastBuildFailedAndRebuilding, and only a status with no prior outcome becomes
			// BuildingForFirstTime.
			if (newStatus == UIComponentStatus.BuildingForFirstTime)
			{
				if (IsFailureStatus)
					setStatus(UIComponentStatus.LastBuildFailedAndRebuilding);
				else
					if (IsSuccessStatus)
						setStatus(UIComponentStatus.LastBuildSuccessfulAndRebuilding);
					else
						setStatus(UIComponentStatus.BuildingForFirstTime);
			}
			else
			{
				// Every other status is stored exactly as requested, with no transition checks.
				setStatus(newStatus);
			}
		}

		/// <summary>
		/// A null argument falls back to the primary build output. Failure means at least one build
		/// error or workspace error, and no output at all counts as not failed.
		/// </summary>
		public bool isBuildFailure(BuildOutput buildOutput = null)
		{
			if (buildOutput == null)
				buildOutput = primaryBuildOutput;

			return buildOutput != null && (buildOutput.BuildErrors.Count > 0 || buildOutput.WorkspaceErrors.Count > 0);
		}

		public bool isLoadFailure(SnapshotComponent component)
		{
			return component != null && component.LoadErrors.Count > 0;
		}

		public bool hasWarnings(BuildOutput buildOutput)
		{
			return buildOutput != null && buildOutput.BuildWarnings.Count > 0;
		}

		public bool isAnalysisFailure()
		{
			// A non-null message marks failure even if it is empty.
			return analysisOutput != null && analysisOutput.FailureMessage != null;
		}

		/// <summary>
		/// Adapter matching the map's entry type, so it can be passed to Any and All on the node
		/// map.
		/// </summary>
		private bool isBuildFailure(KeyValuePair<GridNodeId, BuildOutput> e)
		{
			return isBuildFailure(e.Value);
		}

		/// <summary>
		/// Selects the nodes listed under "Nodes marked Success"; it is the exact negation of
		/// isFailure.
		/// </summary>
		private bool isSuccess(KeyValuePair<GridNodeId, BuildOutput> e)
		{
			return !isBuildFailure(e.Value);
		}

		private bool isFailure(KeyValuePair<GridNodeId, BuildOutput> e)
		{
			return isBuildFailure(e.Value);
		}
	}
}
