/*
 * Tracks the build and analysis status of one component as start, completion and abort events
 * arrive, and keeps the build output from each grid node plus the primary build and analysis
 * outputs. Every status change goes through applyStatus, which turns a fresh build start into a
 * rebuilding state when an earlier result exists. A primary build completion clears the per-node
 * outputs and starts a new round; other completions are added, and the status becomes failed if
 * any stored output has errors. ConstructStateSummary renders these outputs as linked text, with a
 * per-node report when nodes disagree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Processing;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Core.Configuration;
using nCrunch.Core.Grid;
using nCrunch.Core.Settings;
using nCrunch.Core.WorkspaceManagement;
using nCrunch.TestExecution;
using ClientSettings = nCrunch.Client.Settings.ClientSettings;

namespace nCrunch.Client.Model
{
    [Serializable]
    public class ModelComponentState
    {
        /// <summary>
        /// Outputs of the current build round keyed by grid node; deserialization leaves this null,
        /// so code reads it through BuildOutputsByNodeId, which recreates it.
        /// </summary>
        [NonSerialized] private Dictionary<GridNodeId, BuildOutput> _buildOutputsByNodeId = new Dictionary<GridNodeId, BuildOutput>();
        
        [NonSerialized] private BuildOutput _primaryBuildOutput;

        private Dictionary<GridNodeId, BuildOutput> BuildOutputsByNodeId
        {
            get { return _buildOutputsByNodeId ?? (_buildOutputsByNodeId = new Dictionary<GridNodeId, BuildOutput>()); }
        }

        /// <summary>
        /// The node ids are serialized but the outputs are not, so after deserialization an id can
        /// be set while its output is null; the summary checks the output before naming the node.
        /// </summary>
        private GridNodeId _primaryBuildNodeId;

        [NonSerialized]
        private AnalysisOutput _primaryAnalysisOutput;

        private GridNodeId _primaryAnalysisNodeId;

        public ModelComponentStatus Status { get; private set; }
        public TimeSpan BuildTime { get; private set; }
        public TimeSpan CumulativeBuildTime { get; private set; }
        public DateTime? LastBuilt { get; private set; }

        public GridNodeId PrimaryBuildNodeId
        {
            get { return _primaryBuildNodeId; }
        }

        /// <summary>
        /// Sets state directly without applyStatus, and resets the cumulative time to this one
        /// build time.
        /// </summary>
        public void ForceState(ModelComponentStatus newStatus, TimeSpan buildTime, GridNodeId primaryBuildNodeId)
        {
            Status = newStatus;
            CumulativeBuildTime = BuildTime = buildTime;
            _primaryBuildNodeId = primaryBuildNodeId;
        }

        /// <summary>
        /// Only the primary analysis event changes status; applyStatus turns it into a rebuilding
        /// state when a previous result exists.
        /// </summary>
        public void UpdateStateFromAnalysisStarted(AnalysisStartedEvent analysisStartedEvent)
        {
            if (analysisStartedEvent is PrimaryAnalysisStartedEvent)
                applyStatus(ModelComponentStatus.BuildingForFirstTime);
        }

        public void UpdateStateFromAnalysisAborted()
        {
            applyStatus(ModelComponentStatus.NotBuilt);
        }

        /// <summary>
        /// Success needs both a successful analysis and no errors on the primary build output; e.g.
        /// a clean analysis after a build with one workspace error still gives BuildFailed.
        /// Non-primary completions are ignored.
        /// </summary>
        public void UpdateStateFromAnalysisCompleted(AnalysisCompletedEvent analysisCompletedEvent)
        {
            if (analysisCompletedEvent is PrimaryAnalysisCompletedEvent)
            {
                applyStatus(analysisCompletedEvent.AnalysisSuccessful && !isBuildFailure() ? ModelComponentStatus.BuildSuccessful
                                                                                           : ModelComponentStatus.BuildFailed);
                _primaryAnalysisOutput = analysisCompletedEvent.AnalysisOutput;
                _primaryAnalysisNodeId = analysisCompletedEvent.GridNode;
            }
        }

        /// <summary>
        /// Any load error marks the component failed; an empty list leaves status unchanged.
        /// </summary>
        public void ApplyLoadErrors(IList<ComponentLoadError> loadErrors)
        {
            if (loadErrors.Any())
                applyStatus(ModelComponentStatus.BuildFailed);
        }

        public void UpdateStateFromBuildStarted(BuildStartedEvent buildStartedEvent)
        {
            if (buildStartedEvent is PrimaryBuildStartedEvent)
                applyStatus(ModelComponentStatus.BuildingForFirstTime);
        }

        public int SnapshotVersion { get; private set; }

        public void UpdateStateFromBuildCompleted(BuildCompletedEvent buildCompletedEvent)
        {
            // A failed build that reported no errors would pass isBuildFailure and count as a
            // success below, so a generic error is added; this changes the event's own output
            // object.
            if (!buildCompletedEvent.WasSuccessful && !isBuildFailure(buildCompletedEvent.BuildOutput))
                buildCompletedEvent.BuildOutput.BuildErrors.Add(new ProjectBuildMessage() { MessageText = "An unknown error has occurred - check the processing queue for more information" });

            // A primary completion starts a new round: earlier node outputs are discarded, build
            // time is added to the running total, and the primary output, node, time and snapshot
            // version are replaced.
            if (buildCompletedEvent is PrimaryBuildCompletedEvent)
            {
                BuildOutputsByNodeId.Clear();
                BuildTime = buildCompletedEvent.BuildOutput.BuildTime;
                CumulativeBuildTime += BuildTime;
                _primaryBuildOutput = buildCompletedEvent.BuildOutput;
                _primaryBuildNodeId = buildCompletedEvent.GridNode;
                LastBuilt = DateTime.Now;
                SnapshotVersion = buildCompletedEvent.BuildOutput.SnapshotVersion;
            }

            // Stored after the clear, so the primary node's own output is part of the new round.
            BuildOutputsByNodeId[buildCompletedEvent.GridNode] = buildCompletedEvent.BuildOutput;

            // One failing node fails the component; e.g. node A clean and node B with an error
            // gives BuildFailed, two clean nodes give BuildSuccessful.
            applyStatus(BuildOutputsByNodeId.Any(k => isBuildFailure(k.Value)) ? ModelComponentStatus.BuildFailed : ModelComponentStatus.BuildSuccessful);
        }

        /// <summary>
        /// Compares each node's IL hash, skipping nodes without class method data or with a zero
        /// hash. If any two differ it returns one "node: hash" line per node with data, zeros
        /// included, joined by CRLF; otherwise null. E.g. hashes 5, 5 and 7 give a report; 5 and 0
        /// give null.
        /// </summary>
        public string GetCompilerOutputInconsistencyReport()
        {
            ulong? initialHash = null;
            var hasInconsistentHashes = false;

            foreach (var n in BuildOutputsByNodeId)
            {
                if (n.Value.ClassMethodData != null && n.Value.ClassMethodData.TotalHashOfAllIL != 0)
                {
                    if (!initialHash.HasValue)
                        initialHash = n.Value.ClassMethodData.TotalHashOfAllIL;
                    else if (n.Value.ClassMethodData.TotalHashOfAllIL != initialHash.Value)
                        hasInconsistentHashes = true;
                }
            }

            if (hasInconsistentHashes)
            {
                return BuildOutputsByNodeId.Where(x => x.Value.ClassMethodData != null).Select(x => x.Key + ": " + x.Value.ClassMethodData.TotalHashOfAllIL).JoinAsStrings("\r\n");
            }

            return null;
        }

        public void ConstructStateSummary(ILinkedOutputText text, SnapshotComponent component)
        {
            if (aggregateBuildSummaryNeeded())
                constructAggregateBuildSummary(text, component);
            else
                constructPrimaryBuildSummary(text, component);
        }

        /// <summary>
        /// A per-node report is used only with more than one node and mixed results; a single node,
        /// or two nodes that both fail, get the primary summary.
        /// </summary>
        private bool aggregateBuildSummaryNeeded()
        {
            return BuildOutputsByNodeId.Values.Count > 1
                && BuildOutputsByNodeId.Values.Any(isBuildFailure)
                && !BuildOutputsByNodeId.Values.All(isBuildFailure);
        }

        private void constructAggregateBuildSummary(ILinkedOutputText text, SnapshotComponent component)
        {
            text.AppendText("NCrunch: The build results for this project are not consistent across all computers within the grid.")
                .AppendLineEnding()
                .AppendLineEnding()
                .AppendText("This project was successfully built on computers: ");

            // Both calls have at least one match, since aggregateBuildSummaryNeeded requires one
            // failing and one succeeding node.
            listMatchingNodes(text, n => !isBuildFailure(n.Value));

            text.AppendLineEnding().AppendText("This project failed to build on computers: ");

            listMatchingNodes(text, n => isBuildFailure(n.Value));

            text.AppendLineEnding().AppendLineEnding().AppendText("Associated tests will continue to run on computers that are able to build this project successfully.  Please ensure all computers within the grid are configured correctly with all required SDKs installed.").AppendLineEnding();

            addAnalysisFailureMessageIfExists(text);

            text.AppendLineEnding();

            // Every node gets a section, clean ones included, so their warnings and missing files
            // also appear.
            foreach (var nodeResult in BuildOutputsByNodeId)
            {
                text.AppendText("****************** BUILD OUTPUT FROM '" + nodeResult.Key + "' ******************").AppendLineEnding().AppendLineEnding();

                constructSummarySection(text, component, nodeResult.Value);
            }
        }

        /// <summary>
        /// buildOutput is null when no primary build has completed; isBuildFailure(null) then tests
        /// the primary output, and hasWarnings and hasMissingFiles return false for null.
        /// </summary>
        private void constructSummarySection(ILinkedOutputText text, SnapshotComponent component, BuildOutput buildOutput)
        {
            if (isBuildFailure(buildOutput))
            {
                foreach (var workspaceError in buildOutput.WorkspaceErrors)
                    text.AppendText(workspaceError.Message).AppendLineEnding();

                writeBuildErrorsToOutputText(text, buildOutput, component.ProjFilePath);
            }

            // Shown only when both the loaded component and this output carry an SDK version and
            // they differ.
            if (component.LoadOutput != null && component.LoadOutput.DotNetCoreSdkVersion != null && buildOutput != null && buildOutput.DotNetCoreSdkVersion != component.LoadOutput.DotNetCoreSdkVersion)
                text.AppendLineEnding()
                    .AppendText($"NCrunch: v{component.LoadOutput.DotNetCoreSdkVersion} of the Dotnet SDK is being used by the NCrunch client, but this server is using v{buildOutput.DotNetCoreSdkVersion}, which is the closest matching version found installed.  This may cause issues with the build system.  Consider installing v{component.LoadOutput.DotNetCoreSdkVersion} of the Dotnet SDK on this machine.")
                    .AppendLineEnding();

            if (hasWarnings(buildOutput))
                writeBuildWarningsToOutputText(text, buildOutput, component.ProjFilePath);

            if (hasMissingFiles(buildOutput))
            {
                text.AppendLineEnding().AppendText("NCrunch: The following files were used when building this project locally but do not seem to exist on the remote grid node responsible for building this project:")
                    .AppendLineEnding();
                foreach (var filePath in buildOutput.MissingFiles)
                    text.AppendText(filePath.AbsolutePath).AppendLineEnding();

                text.AppendLineEnding().AppendText("Often this can be caused by configuration differences between your client machine and the grid node, in which case the installed SDK directories may be different between machines.  If you are experiencing consistent problems when building this project on the grid node, the missing files listed above are worth investigating as they may highlight SDKs required on the grid node that have not yet been installed.  Please note that this is not necessarily an error case as projects very often build successfully on grid nodes with only a subset of the client machine's installed SDKs.\n\n");
            }

            text.AppendLineEnding();
        }

        private static bool hasMissingFiles(BuildOutput buildOutput)
        {
            return buildOutput != null && buildOutput.MissingFiles.Count > 0;
        }

        /// <summary>
        /// Writes matching node ids separated by commas; it reads index 0, so callers must ensure
        /// at least one match.
        /// </summary>
        private void listMatchingNodes(ILinkedOutputText text, Func<KeyValuePair<GridNodeId, BuildOutput>, bool> filter)
        {
            var matchingNodes = BuildOutputsByNodeId.Where(filter).ToArray();
            text.AppendText(matchingNodes[0].Key.ToString());

            for (var index = 1; index < matchingNodes.Length; ++index)
                text.AppendText(", " + matchingNodes[index].Key);
        }

        /// <summary>
        /// Server lines appear only when grid servers are configured for this computer or solution,
        /// each only when its output exists. Load errors precede the build section; the analysis
        /// failure follows it.
        /// </summary>
        private void constructPrimaryBuildSummary(ILinkedOutputText text, SnapshotComponent component)
        {
            var gridServers = ServiceLocator.Get<ClientSettings>().GridServerReferencesForComputer.Get();
            if (gridServers.Length != 0 || ServiceLocator.Get<ClientSettings>().GridServerReferencesForSolution.Get().Length != 0)
            {
                if (_primaryBuildOutput != null)
                    text.AppendText("NCrunch: This project was built on server '" + _primaryBuildNodeId + "'").AppendLineEnding();

                if (_primaryAnalysisOutput != null)
                    text.AppendText("NCrunch: The tests in this project were discovered on server '" + _primaryAnalysisNodeId + "'")
                        .AppendLineEnding();
            }

            if (isLoadFailure(component))
                component.LoadErrors.Do(e => text.AppendText(e.ErrorMessage).AppendLineEnding());

            constructSummarySection(text, component, _primaryBuildOutput);

            addAnalysisFailureMessageIfExists(text);
        }

        private void addAnalysisFailureMessageIfExists(ILinkedOutputText text)
        {
            if (isAnalysisFailure())
                text.AppendText("An error occurred while analysing this project after it was built: " + _primaryAnalysisOutput.FailureMessage)
                    .AppendLineEnding();
        }

        private void writeBuildErrorsToOutputText(ILinkedOutputText text, BuildOutput buildOutput, FilePath projectFilePath)
        {
            foreach (var buildMessage in buildOutput.BuildErrors)
                writeBuildMessageToOutput(text, buildMessage, string.Empty, projectFilePath);
        }

        /// <summary>
        /// Messages without a file are written as plain text after the prefix. A file inside the
        /// workspace base path is made relative to the message's own project directory, the
        /// workspace copy; any other file to the component's project directory. That relative path
        /// is then joined onto the local project directory as the navigation target.
        /// </summary>
        private void writeBuildMessageToOutput(ILinkedOutputText text, ProjectBuildMessage buildMessage, string prefix, FilePath projectFilePath)
        {
            if (buildMessage.FilePath == null)
            {
                text.AppendText(prefix + buildMessage.MessageText).AppendLineEnding();
                return;
            }

            if (!buildMessage.Note.IsEmptyOrNull())
                text.AppendText("NCrunch: " + buildMessage.Note).AppendLineEnding().AppendLineEnding();

            var projectFileContainer = buildMessage.FilePath.IsContainedInDirectory(ServiceLocator.Get<IWorkspaceAllocator>().GetWorkspaceBasePath())
                                           ? buildMessage.ProjectFilePath.Directory
                                           : projectFilePath.Directory;

            string relativeDisplayPath = null;
            FilePath navigatePath = null;

            // A relative path is made only when both paths share a root; otherwise the full path
            // is printed without a link.
            if (projectFileContainer.Root == buildMessage.FilePath.Root)
            {
                relativeDisplayPath = buildMessage.FilePath.MakeRelativeTo(projectFileContainer);
                navigatePath = projectFilePath.Directory.GetFile(relativeDisplayPath, false);
            }

            text.AppendText(prefix);

            // An empty or missing relative path prints the full file path; otherwise the path with
            // line and column becomes a link to navigatePath.
            if (relativeDisplayPath.IsEmptyOrNull())
            {
                if (buildMessage.FilePath == null)
                    text.AppendText(buildMessage.MessageText).AppendLineEnding();
                else
                    text.AppendText(buildMessage.FilePath + ": " + buildMessage.MessageText).AppendLineEnding();
            }
            else
                text.AppendSourceFileNavigationLink(
                    string.Format("{0} ({1}, {2})", relativeDisplayPath, buildMessage.LineNumber, buildMessage.ColumnNumber),
                    navigatePath,
                    buildMessage.LineNumber, buildMessage.ColumnNumber
                    ).AppendText(": " + buildMessage.MessageText).AppendLineEnding();
        }

        private void writeBuildWarningsToOutputText(ILinkedOutputText text, BuildOutput buildOutput, FilePath projectFilePath)
        {
            // The output must be non-null here. Callers only reach this through hasWarnings on a
            // non-null output.
            if (buildOutput.BuildWarnings.Count == 0)
                return;

            // Two line endings separate the warnings from whatever the section wrote before.
            text.AppendLineEnding().AppendLineEnding();

            foreach (var buildMessage in buildOutput.BuildWarnings)
                writeBuildMessageToOutput(text, buildMessage, "WARNING - ", projectFilePath);
        }

        /// <summary>
        /// A requested BuildingForFirstTime is rewritten from the current status: any failure
        /// status becomes LastBuildFailedAndRebuilding, any success status
        /// LastBuildSuccessfulAndRebuilding, so only a component with no earlier result shows as
        /// building for the first time. Other statuses are applied as given.
        /// </summary>
        private void applyStatus(ModelComponentStatus status)
        {
            if (status == ModelComponentStatus.BuildingForFirstTime)
            {
                if (IsFailureStatus)
                {
                    Status = ModelComponentStatus.LastBuildFailedAndRebuilding;
                    return;
                }

                if (IsSuccessStatus)
                {
                    Status = ModelComponentStatus.LastBuildSuccessfulAndRebuilding;
                    return;
                }

                Status = ModelComponentStatus.BuildingForFirstTime;
                return;
            }
            
            Status = status;
        }

        /// <summary>
        /// Out-of-date and rebuilding failure states count too, which keeps a repeated rebuild
        /// marked as previously failed in applyStatus.
        /// </summary>
        public bool IsFailureStatus
        {
            get { return Status == ModelComponentStatus.BuildFailed || (Status == ModelComponentStatus.LastBuildFailedAndOutOfDate || Status == ModelComponentStatus.LastBuildFailedAndRebuilding); }
        }

        public bool IsSuccessStatus
        {
            get { return Status == ModelComponentStatus.BuildSuccessful || (Status == ModelComponentStatus.LastBuildSuccessfulAndOutOfDate || Status == ModelComponentStatus.LastBuildSuccessfulAndRebuilding); }
        }

        /// <summary>
        /// With no argument or null, the primary build output is tested; a missing output counts as
        /// no failure. Build errors or workspace errors make it a failure.
        /// </summary>
        public bool isBuildFailure(BuildOutput buildOutput = null)
        {
            if (buildOutput == null)
                buildOutput = _primaryBuildOutput;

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

        /// <summary>
        /// True only when a primary analysis has completed and reported a failure message.
        /// </summary>
        public bool isAnalysisFailure()
        {
            return _primaryAnalysisOutput != null && _primaryAnalysisOutput.FailureMessage != null;
        }
    }
}
