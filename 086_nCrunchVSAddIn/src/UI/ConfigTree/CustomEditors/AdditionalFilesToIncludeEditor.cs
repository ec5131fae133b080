/*
 * A property-grid editor built on CustomTypeEditor that keeps the Modal edit style and adds a
 * virtual GetDialog hook, which AdditionalFilesForGridProcessingEditor inherits without change.
 */
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms.Design;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
    public class AdditionalFilesToIncludeEditor : CustomTypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        protected override object editValue(IWindowsFormsEditorService editorService, object value)
        {
            return null;
        }

        protected virtual AdditionalFilesToIncludeControl GetDialog()
        {
            return null;
        }
    }
}
