/*
 * Represents a category row in the test tree, whose display name fills the base constructor's
 * first two arguments and whose other base values stay null; its ignored state and formatting come
 * from its child rows.
 */
using System.Linq;
using nCrunch.Client.Model;
using NCrunch.VSAddIn.UI.TestTree.TreeNodes;

namespace nCrunch.VSAddIn.UI.TestTree.TreeRows
{
    public class CategoryRow : TestTreeRow
    {
        private string category;
        public CategoryRow(string categoryName, string category, string id)
            : base(categoryName, categoryName, null, null, null, null, null, null, id)
        {
            this.category = category;
        }

        /// <summary>
        /// Wraps the stored category value, not the display name.
        /// </summary>
        public override object GetContextualObject()
        {
            return new UICategory(category);
        }

        public override VisualTraceOutput GetTraceOutput()
        {
            return new VisualTestTraceOutput(null);
        }

        public override void ApplyStructureDependentValues()
        {
            // All returns true when there are no child rows, so an empty category counts as
            // ignored.
            IsIgnored = ChildRows.All(r => ((TestTreeRow)r).IsIgnored);
            ApplyFormattingUsingChildRows();
        }

        protected override string getStatusString()
        {
            return null;
        }
    }
}
