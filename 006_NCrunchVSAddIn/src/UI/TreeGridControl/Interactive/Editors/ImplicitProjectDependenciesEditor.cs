/*
 * Edits a project's implicit or copied project dependencies through one dialog. Activate finds the
 * project named by the row's component settings target and wraps the current dependency names in
 * the matching value class. It then shows the dialog, and on OK writes back a setting of the same
 * kind as the dialog's value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Client.Synchronisation;
using nCrunch.Common;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.ConfigTree.CustomEditors;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
	public class ImplicitProjectDependenciesEditor : TreeGridValueEditor
	{
		public override void Activate(GridContext context, Type valueType)
		{
			SettingsTreeRow settingsTreeRow = (SettingsTreeRow)context.Row;
			ProjectDependenciesControl projectDependenciesControl = new ProjectDependenciesControl();
			// The row needs a component settings target whose project exists, because First throws
			// if either is missing. Only the first target and the first matching project are used.
			ConfigurableProject configurableProject = ServiceLocator.Get<ISolution>().GetProjectByUniqueName(settingsTreeRow.SettingsTargets.OfType<ComponentSettingsTarget>().First().ApplicableComponent).First();
			// The kind is decided by the current value, not by the requested type. A null selected
			// value fails this test, so the implicit branch is taken.
			if (settingsTreeRow.SelectedValue is CopiedProjectDependencies)
			{
				projectDependenciesControl.Value = new CopiedProjectDependenciesValue(configurableProject.UniqueName, ((CopiedProjectDependencies)settingsTreeRow.SelectedValue)?.Values ?? new string[0]);
			}
			else
			{
				// With nothing selected, the dialog starts from an empty name array instead of
				// null.
				projectDependenciesControl.Value = new ImplicitProjectDependenciesValue(configurableProject.UniqueName, ((ImplicitProjectDependencies)settingsTreeRow.SelectedValue)?.Values ?? new string[0]);
			}
			if (projectDependenciesControl.ShowDialogInFront() == DialogResult.OK)
			{
				// The class written back follows the dialog value's class. For example, a dialog
				// started with copied dependencies writes CopiedProjectDependencies back.
				context.TreeGrid.UpdateCellValue(context.Row, (!(projectDependenciesControl.Value is CopiedProjectDependenciesValue)) ? new ImplicitProjectDependencies(projectDependenciesControl.Value.ValueContent) : ((object)new CopiedProjectDependencies(projectDependenciesControl.Value.ValueContent)));
			}
		}

		public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
		{
		}
	}
}
