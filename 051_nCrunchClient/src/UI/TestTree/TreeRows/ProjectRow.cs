/*
 * Shows a project or solution in the test tree, using build state read from a ModelComponent and
 * its SnapshotComponent. Refresh recomputes the name, build timings, grid node, out-of-date flag,
 * status text and trace output; the constructor calls it, and it can be called again when the
 * component changes. ApplyStructureDependentValues runs once child rows exist. It sets the ignored
 * flag and the icon, and after a successful build the icon shows the most severe child status.
 * Only values copied into serializable fields survive serialization, because both model references
 * are NonSerialized.
 */
using System;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Serialization;
using nCrunch.Client.Model;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Core;
using nCrunch.Common.IO;

namespace nCrunch.Client.UI.TestTree.TreeRows
{
    /// <summary>
    /// This tree row represents a component such as a project or a solution and is
    /// associated with ModelComponent.
    /// </summary>
    [Serializable]
    [RequiresTypeForSerialization(typeof(FilePath))]
    public class ProjectRow : TestTreeRow
    {
        /// <summary>
        /// Not serialized, so a deserialized row holds null here. Refresh, getImageIndex and
        /// computeStatusString all read it.
        /// </summary>
        [NonSerialized]
        private readonly ModelComponent _modelComponent;
        [NonSerialized]
        private readonly SnapshotComponent _component;

        /// <summary>
        /// A serializable copy of the unique name, so GetContextualObject still returns a value
        /// after deserialization.
        /// </summary>
        private ComponentUniqueName _componentUniqueName;
        private VisualComponentTraceOutput _traceOutput;
        public const string ProjectSelectorRegex = ".*";
        
        private string _statusString;

        /// <summary>
        /// The row id is the component's unique name in lower case, so names that differ only in
        /// case give the same id.
        /// </summary>
        public ProjectRow(ModelComponent component) : base(null, component.SnapshotComponent.UniqueName.ToString().ToLower())
        {
            _component = component.SnapshotComponent;
            _modelComponent = component;
            ThreadCount = 1;
            
            Refresh();
        }

        public sealed override void Refresh()
        {
            if (_modelComponent.VisibleTargetFramework == null)
                Name = ShortenedName = _modelComponent.DteName;
            else
                Name = ShortenedName = _modelComponent.DteName + " <" + _modelComponent.VisibleTargetFramework + ">";
            
            // All three execution-time columns show the component's last build time.
            _totalExecutionTime = _expectedExecutionTime = _lastExecutionTime = _modelComponent.State.BuildTime;
            _cumulativeBuildTime = _modelComponent.State.CumulativeBuildTime;
            _lastRun = _modelComponent.State.LastBuilt;
            _componentUniqueName = _component.UniqueName;
            IsOutOfDate = _modelComponent.IsOutOfDate;
            GridNode = GridNodeExecutedOn = _modelComponent.State.PrimaryBuildNodeId;
            // The null-conditional chain gives false if any link is missing, so a component with
            // no build output reads as having no RDI data.
            IsRdiDataAvailable = _modelComponent.SnapshotComponent?.PrimaryBuildOutput?.InstrumentationOutput?.RdiStructure != null;

            // The status text is computed once per Refresh and cached for getStatusString.
            _statusString = computeStatusString();
            _status = null;

            _traceOutput = new VisualComponentTraceOutput(_modelComponent);
        }

        public override object GetContextualObject()
        {
            return _componentUniqueName;
        }

        public ModelComponent ModelComponent
        {
            get 
            {
                return _modelComponent;
            }
        }

        public override VisualTraceOutput GetTraceOutput()
        {
            return _traceOutput;
        }

        /// <summary>
        /// The checks run in priority order: ignored, then load failure, then build status. After a
        /// successful build the result starts at Pass, and each child's image index, cast to
        /// ModelTestStatus, is folded in through GetHighestStatus. This relies on child rows using
        /// status values as image indexes, as TestRow and FixtureRow do. In any other state the
        /// component status value is the index.
        /// </summary>
        private int getImageIndex()
        {
            if (IsIgnored)
                return 1;
            
            if (_modelComponent.State.isLoadFailure(_component))
                return 11;
            
            if (_modelComponent.State.Status == ModelComponentStatus.BuildSuccessful)
            {
                var status = ModelTestStatus.Pass;
                
                foreach (TestTreeRow child in ChildRows)
                    status = GetHighestStatus((ModelTestStatus) child.PrimaryImageIndex, status);
                
                return (int) status;
            }
                
            return (int) _modelComponent.State.Status;
        }

        public override void ApplyStructureDependentValues()
        {
            base.ApplyStructureDependentValues();

            // A project counts as ignored only if its build succeeded and it has at least one
            // child, with every child ignored. A project whose build failed or that has no tests
            // is never marked ignored.
            IsIgnored = _modelComponent.State.Status == ModelComponentStatus.BuildSuccessful && ChildRows.Any() && ChildRows.Cast<TestTreeRow>().All(x => x.IsIgnored);
            // IsIgnored is set first because getImageIndex checks it before anything else.
            PrimaryImageIndex = getImageIndex();
        }

        protected override string getStatusString()
        {
            return _statusString;
        }

        private string computeStatusString()
        {
            // Load, build and analysis failures are checked before the switch, so a failure
            // message takes precedence over the plain status text.
            if (_modelComponent.State.isLoadFailure(_component))
                return "Load failure";
                
            if (_modelComponent.State.isBuildFailure())
                return "Build failure";
                
            if (_modelComponent.State.isAnalysisFailure())
                return "Analysis failure";
                
            switch (_modelComponent.State.Status)
            {
                case ModelComponentStatus.BuildingForFirstTime:
                    return "First time build";
                case ModelComponentStatus.BuildSuccessful:
                    return "Build successful";
                case ModelComponentStatus.Ignored:
                    return "Ignored";
                case ModelComponentStatus.LastBuildFailedAndOutOfDate:
                    return "Failed last build";
                case ModelComponentStatus.LastBuildFailedAndRebuilding:
                    return "Failed last build, rebuilding";
                case ModelComponentStatus.LastBuildSuccessfulAndOutOfDate:
                    return "Last build successful";
                case ModelComponentStatus.LastBuildSuccessfulAndRebuilding:
                    return "Last build successful, rebuilding";
                case ModelComponentStatus.NotBuilt:
                    return "Not built";
                case ModelComponentStatus.UnderlyingTestFailure:
                    return "Test failure";
            }
            
            // A status not handled by the switch produces an empty status string.
            return string.Empty;
        }

        public override string ToString()
        {
            return Name + ":" + ((ModelComponentStatus) PrimaryImageIndex);
        }
    }
}
