/*
 * Shows one project in the test tree, wrapping a UIComponent whose build, load and analysis
 * results drive the node's text, icon and status label. GetTextOutput collects workspace errors,
 * compiler errors, load errors and any analysis failure into linked text, turning compiler errors
 * that carry a file name into links to the source line. ApplyFormatting sets the icon from
 * getStatusIndex, which for a completed project reduces the child fixtures' statuses to the most
 * severe one. getStatusString checks load errors first, then build errors, then analysis errors,
 * and otherwise maps the component status to a label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Compiler.Workspacing;
using nCrunch.Common;
using nCrunch.VSAddIn.Configuration;
using nCrunch.VSAddIn.UI.TestTree.EmbeddedLinks;

namespace nCrunch.VSAddIn.UI.TestTree.TreeNodes
{
    public class ProjectNode : TestTreeNode
    {
        public const string ProjectSelectorRegex = @".*";

        private readonly UIComponent _component;

        /// <summary>
        /// Ranks test statuses with the most severe first; when two statuses are combined, the one
        /// earlier in this list wins, so one failing fixture makes the whole project show Failed.
        /// </summary>
        private static readonly UITestStatus[] _statusPriorities = new[] { UITestStatus.Failed, UITestStatus.Inconclusive, UITestStatus.Cancelled, UITestStatus.BadBuild, UITestStatus.Running, UITestStatus.None, UITestStatus.NotRun, UITestStatus.Missing, UITestStatus.Passed };

        public ProjectNode(UIComponent component) : base(component.SnapshotComponent, component.DteName, null, component.BuildTime)
        {
            _component = component;
            // The out-of-date flag is copied from the component once, when the node is
            // constructed.
            IsOutOfDate = _component.IsOutOfDate;
        }

        public override object GetContextualObject()
        {
            return _component;
        }

        public override LinkedOutputText GetTextOutput()
        {
            var result = new LinkedOutputText();
            if (IsBuildError())
            {
                // When the config reports the project has never built successfully, a note with a
                // help link comes before the individual errors.
                if (!_component.Config.PreviouslyBuiltSuccessfully)
                    result.AddText(Strings.PROJECTNODE_MESSAGE_PREVIOUSLY_BUILT_FAILED).AddStaticLink(new UrlLink(Strings.PROJECTNODE_MESSAGE_PREVIOUSLY_BUILT_FAILED_LINK)).AddLineEnding();

                // Workspace errors are listed as plain text; compiler errors follow through
                // addBuildErrors, which selects them from the same collection by type.
                foreach (var error in _component.BuildOutput.BuildErrors.OfType<WorkspaceError>())
                    result.AddText(error.Message).AddLineEnding();

                addBuildErrors(result);
            }

            if (IsLoadError())
                _component.LoadErrors.Do(a => result.AddText(a.ErrorMessage).AddLineEnding());

            if (IsAnalysisError())
                result.AddText(Strings.PROJECTNODE_MESSAGE_PROCESSING_ERROR_PREFIX + _component.AnalysisOutput.FailureMessage);

            return result;
        }

        private void addBuildErrors(LinkedOutputText output)
        {
            foreach (CrunchCompilerError error in _component.BuildOutput.BuildErrors.OfType<CrunchCompilerError>())
            {
                // An error without a file name cannot point to a source location, so only its text
                // is written.
                if (error.FileName == null)
                {
                    output.AddText(error.ErrorText).AddLineEnding();
                    continue;
                }

                // The file name is resolved against the project file's directory; Path.Combine
                // returns the file name unchanged when it is already rooted, and GetFullPath
                // normalises segments such as "..".
                string filename = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(_component.SnapshotComponent.ProjFilePath), error.FileName));

                if (!error.Note.IsEmptyOrNull())
                    output.AddText(Strings.PROJECTNODE_BUILD_ERROR_NOTE + error.Note).AddLineEnding().AddLineEnding();

                output.AddStaticLink(new SourceFileNavigationLink(string.Format(Strings.PROJECTNODE_BUILD_ERROR_FORMAT, error.FileName, error.Line), filename, error.Line));
                output.AddText(Strings.PROJECTNODE_BUILD_ERROR_LINE + error.ErrorText).AddLineEnding();
            }
        }

        public override bool IsIgnored
        {
            // Only a completed project with at least one fixture can be ignored, and then only
            // when every fixture is ignored; a project with no fixtures is never ignored.
            get { return _component.Status == UIComponentStatus.Completed && Children.Any() && Children.Cast<FixtureNode>().All(a => a.IsIgnored); }
        }

        private IEnumerable<FixtureNode> Children
        {
            // Requires every child node to be a FixtureNode; Cast throws InvalidCastException
            // during enumeration if any other node type is present.
            get { return ChildNodes.Cast<FixtureNode>(); }
        }

        private static UITestStatus resolveHighestPriorityStatus(UITestStatus a, UITestStatus b)
        {
            // Returns whichever argument appears first in _statusPriorities: Running and NotRun
            // give Running, and Passed with Passed gives Passed. The exception is reached only
            // when neither argument appears in the list.
            foreach (var item in _statusPriorities)
            {
                if (item == a || item == b)
                    return item;
            }

            throw new ApplicationException(Strings.PROJECTNODE_EXCEPTION_ERROR_UNEXPECTED_STATUS);
        }

        private int getStatusIndex()
        {
            // The ignored and load-error checks run before the component status; the load-error
            // branch uses the numeric value of a UIComponentStatus member as the image index.
            if (IsIgnored)
                return (int) UITestStatus.Ignored;

            if (IsLoadError())
                return (int) UIComponentStatus.BadBuild;

            if (_component.Status == UIComponentStatus.Completed)
            {
                // Folding starts from Passed, the last entry in the priority list, so a completed
                // project with no children shows Passed.
                var projectStatus = UITestStatus.Passed;
                foreach (var child in Children)
                    projectStatus = resolveHighestPriorityStatus(child.CalculatedTestStatus, projectStatus);

                return (int)projectStatus;
            }

            return (int)_component.Status;
        }

        public override void ApplyFormatting()
        {
            ImageIndex = getStatusIndex();
        }

        protected override string getStatusString()
        {
            if (IsLoadError())
                return Strings.PROJECTNODE_STATUS_ERROR;

            if (IsBuildError())
                return Strings.PROJECTNODE_STATUS_BUILD_ERROR;

            if (IsAnalysisError())
                return Strings.PROJECTNODE_STATUS_ANALYSIS_ERROR;

            switch (_component.Status)
            {
                case UIComponentStatus.Running:
                    return Strings.PROJECTNODE_STATUS_RUNNING;
                case UIComponentStatus.Completed:
                    return Strings.PROJECTNODE_STATUS_COMPLETED;
                case UIComponentStatus.Missing:
                    return Strings.PROJECTNODE_STATUS_MISSING;
                case UIComponentStatus.Rebuilding:
                    return Strings.PROJECTNODE_STATUS_REBUILDING;
                case UIComponentStatus.WaitingForBuild:
                    return Strings.PROJECTNODE_STATUS_WAITING_FOR_BUILD;
                case UIComponentStatus.BeingAnalysed:
                    return Strings.PROJECTNODE_STATUS_BEING_ANALYSED;
                case UIComponentStatus.WaitingForAnalysis:
                    return Strings.PROJECTNODE_STATUS_WAITING_FOR_ANALYSIS;
                case UIComponentStatus.UnknownState:
                     return Strings.PROJECTNODE_STATUS_WAITING;
                case UIComponentStatus.None:
                     return Strings.PROJECTNODE_STATUS_NONE;
            }

            // A status the switch does not handle gets an empty label.
            return string.Empty;
        }

        private bool IsBuildError()
        {
            if (_component?.BuildOutput != null && _component.BuildOutput.BuildErrors != null)
                return _component.BuildOutput.BuildErrors.Count > 0;

            return false;
        }

        private bool IsLoadError()
        {
            if (_component != null)
                return _component.LoadErrors.Count > 0;

            return false;
        }

        private bool IsAnalysisError()
        {
            // Any non-null failure message, even an empty one, counts as an analysis error.
            if (_component?.AnalysisOutput != null)
                return !(_component.AnalysisOutput.FailureMessage == null);

            return false;
        }
    }
}
