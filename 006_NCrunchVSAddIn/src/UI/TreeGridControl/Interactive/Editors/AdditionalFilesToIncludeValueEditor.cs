/*
 * Edits an additional-files-to-include setting through a modal dialog, for both the plain variant
 * and the grid-processing variant. Activate picks the variant from the value type the factory
 * passes in and seeds the dialog with the row's current expressions. A new value object is written
 * back to the cell only when the dialog returns OK. The dialog is rooted at a directory that
 * resolveDirectoryInContext chooses from the row's settings targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Settings;
using nCrunch.Client.Synchronisation;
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
			SettingsTreeRow settingsTreeRow = (SettingsTreeRow)context.Row;
			DirectoryPath path = resolveDirectoryInContext(settingsTreeRow);
			AdditionalFilesToIncludeControl additionalFilesToIncludeControl;
			// The factory maps both types to this editor, so the requested type decides which
			// value class is read and which is written back.
			if (valueType == typeof(AdditionalFilesToIncludeForGridProcessing))
			{
				// Only the grid-processing variant passes a title and help text. A row with no
				// selected value hands the dialog null expressions.
				additionalFilesToIncludeControl = new AdditionalFilesToIncludeControl(path, "Additional Files For Grid Processing", "You can use this to make NCrunch aware of bulk resource files that need to be copied to grid nodes in order for builds/tests to run correctly.  Each line represents an expression to include a file.  Wildcards are also supported, with 'Directory\\**.*' used to include all files in a directory recursively.")
				{
					ExpressionStrings = ((AdditionalFilesToIncludeForGridProcessing)settingsTreeRow.SelectedValue)?.Values
				};
				// Cancelling leaves the cell untouched. On OK the cell gets a new object built
				// from the edited expressions.
				if (additionalFilesToIncludeControl.ShowDialogInFront() == System.Windows.Forms.DialogResult.OK)
				{
					context.TreeGrid.UpdateCellValue(context.Row, new AdditionalFilesToIncludeForGridProcessing(additionalFilesToIncludeControl.ExpressionStrings));
				}
			}
			else
			{
				// The plain variant passes null for both the title and the help text.
				additionalFilesToIncludeControl = new AdditionalFilesToIncludeControl(path, null, null)
				{
					ExpressionStrings = ((AdditionalFilesToInclude)settingsTreeRow.SelectedValue)?.Values
				};
				if (additionalFilesToIncludeControl.ShowDialogInFront() == System.Windows.Forms.DialogResult.OK)
				{
					context.TreeGrid.UpdateCellValue(context.Row, new AdditionalFilesToInclude(additionalFilesToIncludeControl.ExpressionStrings));
				}
			}
		}

		/// <summary>
		/// Uses the solution directory for a snapshot target or for no or several components.
		/// Otherwise it uses the directory of the single component's project.
		/// </summary>
		private DirectoryPath resolveDirectoryInContext(SettingsTreeRow settingsTreeRow)
		{
			SnapshotSettingsTarget snapshotSettingsTarget = settingsTreeRow.SettingsTargets.OfType<SnapshotSettingsTarget>().FirstOrDefault();
			ISolution iSolution = ServiceLocator.Get<ISolution>();
			// Example: a row with two component targets gives a count of 2, so the solution
			// directory is used. Only exactly one component target with no snapshot target falls
			// through to the project directory.
			if (snapshotSettingsTarget != null || settingsTreeRow.SettingsTargets.OfType<ComponentSettingsTarget>().Count() != 1)
			{
				return iSolution.SolutionFilePath.Directory;
			}
			// First throws if no project matches the name.
			ComponentSettingsTarget componentSettingsTarget = settingsTreeRow.SettingsTargets.OfType<ComponentSettingsTarget>().First();
			// Only the directory of the first project with that unique name is used.
			return iSolution.GetProjectByUniqueName(componentSettingsTarget.ApplicableComponent).First().FilePath.Directory;
		}

		/// <summary>
		/// Does nothing, since all editing happens in the modal dialog during Activate.
		/// </summary>
		public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
		{
		}
	}
}
