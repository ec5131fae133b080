/*
 * Represents a warning in the test tree. Its title is the warning name alone or, when the warning
 * is tied to a project, the project's DTE name and the warning name combined through a resource
 * format.
 */
namespace nCrunch.VSAddIn.UI.TestTree.TreeRows
{
    using ncrunch.Resources;
    using NCrunch.VSAddIn.UI.TestTree.TreeNodes;
    using nCrunch.Client.Model;
    using nCrunch.Core;

    public class WarningRow : TestTreeRow
    {
        private readonly UIWarning warning;

        public WarningRow(SnapshotComponent component, UIWarning warning) : base(getName(component, warning), null, null, null, null, null, null, null, getId(component, warning))
        {
            this.warning = warning;
        }

        /// <summary>
        /// The component's unique name is appended after ResTestTree.Colon, so the same warning on
        /// two projects gets distinct ids even when their titles match.
        /// </summary>
        private static string getId(SnapshotComponent component, UIWarning warning)
        {
            var idText = getName(component, warning);

            if (component != null)
                idText += ResTestTree.Colon + component.UniqueName;

            return idText;
        }

        private static string getName(SnapshotComponent component, UIWarning warning)
        {
            if (component == null)
                return warning.Warning.Name;

            return string.Format(ResTestTree.HintTitleWithProject, component.DteName, warning.Warning.Name);
        }

        public override object GetContextualObject() => warning;

        public override VisualTraceOutput GetTraceOutput() => new VisualWarningTraceOutput(warning);

        public override void ApplyStructureDependentValues()
        {
            // Warnings use a fixed image index rather than a status.
            PrimaryImageIndex = 9;
        }

        protected override string getStatusString() => string.Empty;
    }
}
