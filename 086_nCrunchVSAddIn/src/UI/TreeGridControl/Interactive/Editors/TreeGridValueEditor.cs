/*
 * Base class for the grid's value editors. Activate starts editing a cell, either with a modal
 * dialog or by setting MountableControl to an inline control. AlignWithContext rebuilds the
 * paintable child objects for the cell's new position. Subclasses use MainWindowHandle to own
 * their dialogs.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using nCrunch.Common;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;
using NCrunch.VSAddIn.UI.Win32;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
    public abstract class TreeGridValueEditor
    {
        private Control _mountableControl;

        public abstract void Activate(GridContext context, System.Type valueType);

        public abstract void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext);

        /// <summary>
        /// Static, so every editor shares the same OK and stop bitmaps, which are loaded once.
        /// </summary>
        protected static Bitmap _editOKImage = EditorImages.EditOK();
        protected static Bitmap _editStopImage = EditorImages.EditStop();

        protected NativeHandle MainWindowHandle
		{
			get
			{
			    // Returns null when no automation integrator is registered, so dialogs are then
			    // shown without an owner handle.
			    IAutomationIntegrator automationIntegrator = ServiceLocator.TryGet<IAutomationIntegrator>();
			    if (automationIntegrator == null)
			        return null;
				return new NativeHandle(automationIntegrator.GetMainWindowHandle());
			}
		}

		public Control MountableControl
		{
			get { return _mountableControl; }
			// Only subclasses set this. Editors that only show dialogs leave it null.
			protected set { _mountableControl = value; }
		}
	}
}
