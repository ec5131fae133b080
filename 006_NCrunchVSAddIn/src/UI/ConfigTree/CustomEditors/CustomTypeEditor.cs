/*
 * Base for modal property-grid editors: EditValue gets the IWindowsFormsEditorService from the
 * provider and passes it and the current value to the subclass's editValue, returning that result.
 * If the service is absent, the original value is returned unchanged.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms.Design;
using System.Drawing.Design;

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
			IWindowsFormsEditorService newValue = (IWindowsFormsEditorService) provider.GetService(typeof (IWindowsFormsEditorService));
			if (newValue != null)
			{
				value = editValue(newValue, value);
			}

			return value;
		}
	}
}
