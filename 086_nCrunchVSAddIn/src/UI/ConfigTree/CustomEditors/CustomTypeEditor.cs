/*
 * A base for property-grid editors that open modally. EditValue asks the provider for the Windows
 * Forms editor service and passes it, together with the current value, to the subclass's
 * editValue. Whatever editValue returns becomes the new property value.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms.Design;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
    public abstract class CustomTypeEditor : UITypeEditor
    {
        protected abstract object editValue(IWindowsFormsEditorService editorService, object value);

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            var editorService = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
            // When the host offers no editor service, the incoming value is returned unchanged and
            // editValue is never called.
            if (editorService != null)
            {
                value = editValue(editorService, value);
            }
            return value;
        }
    }    
}
