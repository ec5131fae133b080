/*
 * Represents a namespace level in the test tree. The constructor stores the namespace, component,
 * category and segmentation flag, and GetContextualObject returns a new UINamespace built from
 * them on every call. Once the child rows are in place, ApplyStructureDependentValues takes the
 * ignored flag and the row formatting from those children.
 */
using System;
using System.Linq;
using nCrunch.Common;
using nCrunch.Client.UI.TreeGridControl;

namespace nCrunch.Client.UI.TestTree.TreeRows
{
    /// <summary>
    /// This row represents a namespace.
    /// </summary>
    [Serializable]
    public class NamespaceRow : TestTreeRow
    {
        public NamespaceRow(string name, string namespaceName, TestTreeRow parentRow, ComponentUniqueName applicableComponent, string applicableCategory, bool isSegmented, string id) : base(parentRow, id)
        {
            Name = ShortenedName = name;
            _isSegmented = isSegmented;
            _applicableComponent = applicableComponent;
            _namespaceName = namespaceName;
            _applicableCategory = applicableCategory;
        }

        public override object GetContextualObject()
        {
            return new Model.UINamespace(_namespaceName, _applicableComponent, _applicableCategory, _isSegmented);
        }

        public override VisualTraceOutput GetTraceOutput()
        {
            // A namespace has no trace of its own, so the trace output is built with a null test.
            return new VisualTestTraceOutput(null);
        }

        public override void ApplyStructureDependentValues()
        {
            base.ApplyStructureDependentValues();

            // All is true on an empty sequence, so a namespace row with no children is marked
            // ignored.
            IsIgnored = ChildRows.All(x => ((TestTreeRow)x).IsIgnored);

            // Called after IsIgnored is set, so the formatting taken from the child rows sees the
            // updated flag.
            ApplyFormattingUsingChildRows();
        }

        protected override string getStatusString()
        {
            return null;
        }

        private string _namespaceName;
        private ComponentUniqueName _applicableComponent;
        private string _applicableCategory;
        private bool _isSegmented;
    }
}
