/*
 * Represents a project in the test tree. Its image comes from the component's state and, while the
 * component is verifying, from the worst status among its child rows. Its status text checks for
 * load, build and analysis failures before falling back to a message for each component status.
 */
namespace nCrunch.VSAddIn.UI.TestTree.TreeRows
{
    using System.Linq;
    using ncrunch.Resources;
    using NCrunch.VSAddIn.UI.TestTree.TreeNodes;
    using nCrunch.Client.Model;
    using nCrunch.Common;
    using nCrunch.Compiler;
    using nCrunch.Core;

    public class ProjectRow : TestTreeRow
    {
        public const string ProjectSelectorRegex = ".*";

        private readonly UIComponent component;
        private readonly SnapshotComponent snapshotComponent;

        public override object GetContextualObject() => component;

        public override VisualTraceOutput GetTraceOutput() => new VisualComponentTraceOutput(component);

        /// <summary>
        /// The checks run in priority order: ignored first, then load failure (shown as
        /// Inconclusive), then the verifying case. Otherwise the component status value is used
        /// directly as the image index.
        /// </summary>
        private int getProjectStatus()
        {
            if (IsIgnored)
            {
                return (int)UITestStatus.Ignored;
            }

            if (component.State.isLoadFailure(snapshotComponent))
            {
                return (int)UITestStatus.Inconclusive;
            }

            if (component.State.Status == UIComponentStatus.Verifying)
            {
                // Starts from Pass and folds each child's image index, read back as a
                // UITestStatus, through GetHighestStatus. With no children the result stays Pass.
                UITestStatus status = UITestStatus.Pass;
                foreach (TestTreeRow testNodeRow in ChildRows)
                {
                    status = GetHighestStatus((UITestStatus) testNodeRow.PrimaryImageIndex, status);
                }

                return (int)status;
            }

            return (int)component.State.Status;
        }

        public override void ApplyStructureDependentValues()
        {
            // A project counts as ignored only while it is verifying and has at least one child,
            // with every child ignored. This must be set before getProjectStatus, which reads
            // IsIgnored first.
            IsIgnored = component.State.Status == UIComponentStatus.Verifying && ChildRows.HasItems() && ChildRows.Cast<TestTreeRow>().All(d => d.IsIgnored);
            PrimaryImageIndex = getProjectStatus();
        }

        protected override string getStatusString()
        {
            if (component.State.isLoadFailure(snapshotComponent))
            {
                return ResTestTree.ProjectDidNotLoad;
            }

            if (component.State.isBuildFailure())
            {
                return ResTestTree.ProjectDidNotCompile;
            }

            if (component.State.isAnalysisFailure())
            {
                return ResTestTree.ProjectFailedToLocateTests;
            }

            switch (component.State.Status)
            {
                case UIComponentStatus.Ignored:
                    return ResTestTree.AllTestsIgnored;
                case UIComponentStatus.Verifying:
                    return ResTestTree.TestProject;
                case UIComponentStatus.Building:
                    return ResTestTree.BuildingProject;
                case UIComponentStatus.Discarded:
                    return ResTestTree.NotInSolution;
                case UIComponentStatus.NotConfigured:
                    return ResTestTree.NeedsToBeRebuilt;
                case UIComponentStatus.Preparing:
                    return ResTestTree.Analysing;
                case UIComponentStatus.UnsupportedType:
                    return ResTestTree.ProjectTypeNotSupported;
                case UIComponentStatus.Waiting:
                    return ResTestTree.WaitingForProcessing;
                case UIComponentStatus.LockingFailure:
                    return ResTestTree.ProjectCannotBeAccessed;
            }

            // Any status not listed in the switch gets no status text.
            return string.Empty;
        }
    }
}
