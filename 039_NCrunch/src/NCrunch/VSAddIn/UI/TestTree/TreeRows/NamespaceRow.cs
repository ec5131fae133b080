/*
 * Groups rows under a namespace node. It keeps the namespace name, the component and the
 * segmentation flag so that its contextual object can be rebuilt as a UINamespace on demand.
 */
namespace nCrunch.VSAddIn.UI.TestTree.TreeRows
{
    using System.Linq;
    using NCrunch.VSAddIn.UI.TestTree.TreeNodes;
    using nCrunch.Client.Model;

    public class NamespaceRow : TestTreeRow
    {
        private readonly string namespaceName;
        private readonly UIComponent applicableComponent;
        private readonly bool isSegmented;


        public NamespaceRow(string name, string namespaceName, TestTreeRow parentRow, UIComponent applicableComponent, bool isSegmented, string id)
            : base(name, name, null, null, null, null, null, parentRow, id)
        {
            this.isSegmented = isSegmented;
            this.applicableComponent = applicableComponent;
            this.namespaceName = namespaceName;
        }

        public override object GetContextualObject() => new UINamespace(namespaceName, applicableComponent, isSegmented);

        public override VisualTraceOutput GetTraceOutput() => new VisualTestTraceOutput();

        public override void ApplyStructureDependentValues()
        {
            // All() is true for an empty sequence, so a namespace with no child rows is marked
            // ignored. IsIgnored is set before ApplyFormattingUsingChildRows runs.
            IsIgnored = ChildRows.All(d => ((TestTreeRow) d).IsIgnored);

            ApplyFormattingUsingChildRows();
        }

        protected override string getStatusString() => null;
    }
}
