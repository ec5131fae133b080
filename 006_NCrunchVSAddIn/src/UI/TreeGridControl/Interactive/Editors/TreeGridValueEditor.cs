/*
 * Base contract for tree grid cell editors. Activate starts editing for a cell context and value
 * type, and AlignWithContext repositions any inline control and button images when the cell moves.
 * Inline editors set MountableControl. Dialog editors may pass MainWindowHandle as the owner,
 * which is null when no IAutomationIntegratorShared service is registered.
 */
using nCrunch.Common;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using static nCrunch.VSAddIn.Win32;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
	public abstract class TreeGridValueEditor
	{
		public Control MountableControl { get; protected set; }
		public abstract void Activate(GridContext context, Type valueType);

		protected NativeHandle MainWindowHandle
		{
			get
			{
				var automationIntegratorShared = ServiceLocator.TryGet<IAutomationIntegratorShared>();
				return automationIntegratorShared != null ? new NativeHandle(automationIntegratorShared.GetMainWindowHandle()) : null;
			}
		}

		#region Static Fields
		#region EditOKImage

		protected static Bitmap _editOKImage = TreeGridResources.EditOK;

		#endregion
		#region EditStopImage

		protected static Bitmap _editStopImage = TreeGridResources.EditStop;

		#endregion
		#endregion

		public abstract void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext);
	}
}
