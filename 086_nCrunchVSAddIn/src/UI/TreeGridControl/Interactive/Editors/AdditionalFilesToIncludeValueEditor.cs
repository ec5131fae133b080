/*
 * Opens a modal dialog for editing additional file expressions on a settings row and stores the
 * confirmed list back into the cell. The value type picks between the grid-processing variant,
 * which shows an explanatory prompt and example, and the plain variant. The dialog is given a
 * working directory taken from the row's single project or else from the solution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Client.Synchronisation;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.ConfigTree.CustomEditors;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
	public class AdditionalFilesToIncludeValueEditor : TreeGridValueEditor
	{
		public override void Activate(GridContext context, Type valueType)
		{
			// Requires a SettingsTreeRow, since the working directory depends on its settings
			// targets; any other row type fails this cast.
			var row = (SettingsTreeRow)context.Row;

			DirectoryPath workingDirectory = GetWorkingDirctory(row);

			AdditionalFilesToIncludeControl control;

			if (valueType == typeof (AdditionalFilesToIncludeForGridProcessing))
			{
				control = new AdditionalFilesToIncludeControl(workingDirectory, "Individual test files to compile when this project is changed, in addition to the default files for grid processing", "An example would be {UnitTests}*.dll");
				// A null selected value leaves the expressions null rather than empty.
				control.ExpressionStrings = ((AdditionalFilesToIncludeForGridProcessing)row.SelectedValue)?.Values;
				// On any result other than OK the cell keeps its previous value.
				if (control.ShowDialog(MainWindowHandle) == DialogResult.OK)
					context.TreeGrid.UpdateCellValue(context.Row, new AdditionalFilesToIncludeForGridProcessing(control.ExpressionStrings));
			}
			else
			{
				control = new AdditionalFilesToIncludeControl(workingDirectory, null, null);
				// Same flow as above, but the dialog gets no prompt text and the result is wrapped
				// as AdditionalFilesToInclude.
				control.ExpressionStrings = ((AdditionalFilesToInclude)row.SelectedValue)?.Values;
				if (control.ShowDialog(MainWindowHandle) == DialogResult.OK)
					context.TreeGrid.UpdateCellValue(context.Row, new AdditionalFilesToInclude(control.ExpressionStrings));
			}
		}

		/// <summary>
		/// Uses the project folder when the row targets no snapshot and exactly one component, and
		/// otherwise uses the solution folder.
		/// </summary>
		private DirectoryPath GetWorkingDirctory(SettingsTreeRow row)
		{
			var snapshotSettingsTarget = row.SettingsTargets.OfType<SnapshotSettingsTarget>().FirstOrDefault();

			var solutionService = ServiceLocator.Get<ISolution>();
			// With no component targets at all, the solution folder is used.
			if (snapshotSettingsTarget == null && row.SettingsTargets.OfType<ComponentSettingsTarget>().Count() == 1)
			{
				var componentSettingsTarget = row.SettingsTargets.OfType<ComponentSettingsTarget>().First();
				// First throws if the unique name matches no project in the solution.
				return solutionService.GetProjectByUniqueName(componentSettingsTarget.ApplicableComponent).First().FilePath.Directory;
			}

			return solutionService.SolutionFilePath.Directory;
		}

		public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
		{
		}
	}
}
