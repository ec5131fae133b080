/*
 * Base for tree grid cell editors: Activate starts an edit of a cell for a value type,
 * AlignWithContext repositions any mounted control and child paintables for new cell bounds, and
 * MountableControl holds the control an inline editor mounts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;
using nCrunch.Common;
using nCrunch.VSAddIn.WpfUI;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
    public abstract class TreeGridValueEditor
    {
        protected static Bitmap _editOKImage = TreeGridResources.EditOK;
        protected static Bitmap _editStopImage = TreeGridResources.EditStop;

        public abstract void Activate(GridContext context, System.Type valueType);
        public abstract void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext);

        /// <summary>
        /// Owner handle for modal dialogs; null when no IAutomationIntegratorShared service is
        /// registered.
        /// </summary>
        protected Win32.NativeHandle MainWindowHandle
        {
            get
            {
                var automationIntegrator = ServiceLocator.TryGet<IAutomationIntegratorShared>();
                if (automationIntegrator == null)
                    return null;
                return new Win32.NativeHandle(automationIntegrator.GetMainWindowHandle());
            }
        }

        public Control MountableControl { get; protected set; }
    }
}
