/*
 * Edits a project's implicit or copied project dependencies in a modal dialog. The project comes
 * from the row's first component target, and the selected value's type decides which kind of value
 * the dialog edits; the confirmed result is wrapped in the settings type matching the dialog's
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Client.Synchronisation;
using nCrunch.Client.UI.TreeGridControl;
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
			var row = (SettingsTreeRow)context.Row;

			var control = new ProjectDependenciesControl();
			// First throws if the row has no component target.
			var componentSettingsTarget = row.SettingsTargets.OfType<ComponentSettingsTarget>().First();
			var project = ServiceLocator.Get<ISolution>().GetProjectByUniqueName(componentSettingsTarget.ApplicableComponent).First();

			// A null selected value fails this type test, so it opens as implicit dependencies
			// with an empty list.
			if (row.SelectedValue is CopiedProjectDependencies)
				control.Value = new CopiedProjectDependenciesValue(project.UniqueName, ((CopiedProjectDependencies)row.SelectedValue)?.Values ?? new string[0]);
			else
				control.Value = new ImplicitProjectDependenciesValue(project.UniqueName, ((ImplicitProjectDependencies)row.SelectedValue)?.Values ?? new string[0]);
			
			if (control.ShowDialog(MainWindowHandle) == DialogResult.OK)
				context.TreeGrid.UpdateCellValue(context.Row, control.Value is CopiedProjectDependenciesValue ? (object)new CopiedProjectDependencies(control.Value.ValueContent) : new ImplicitProjectDependencies(control.Value.ValueContent));
		}

		public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
		{
		}
	}
}
