/*
 * A tree row that groups tests by category: it reports a UICategory as its context, has no trace
 * or status of its own, and takes its ignored flag and formatting from its child rows.
 */
using System;
using nCrunch.Client.Model;
using nCrunch.Client.UI.TreeGridControl;
using System.Linq;
using nCrunch.Common;
using System.Windows.Forms;
using nCrunch.Client.UI.TestTree.GroupingStrategies;
using nCrunch.Client.EngineHosting;

namespace nCrunch.Client.UI.TestTree.TreeRows
{
	[Serializable]
	public class CategoryRow : TestTreeRow
	{
		private string _category;

		/// <summary>
		/// The display name and the category value are stored separately, and the row passes null
		/// to the base constructor.
		/// </summary>
		public CategoryRow(string categoryName, string category, string id) : base(null, id)
		{
			Name = ShortenedName = categoryName;
			_category = category;
		}

		public override object GetContextualObject() => new UICategory(_category);

		public override VisualTraceOutput GetTraceOutput() => new VisualTestTraceOutput(null);

		public override void ApplyStructureDependentValues()
		{
			base.ApplyStructureDependentValues();

			// All returns true on an empty sequence, so a category with no children counts as
			// ignored.
			IsIgnored = ChildRows.All(x => ((TestTreeRow)x).IsIgnored);

			ApplyFormattingUsingChildRows();
		}

		protected override string getStatusString() => null;
	}
}
