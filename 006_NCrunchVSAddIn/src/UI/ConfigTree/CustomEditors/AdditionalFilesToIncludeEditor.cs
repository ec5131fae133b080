/*
 * Modal property-grid editor for the additional-files setting, plus a grid-processing variant that
 * overrides only the dialog factory; in the code here, editValue and both GetDialog overrides
 * return null.
 */
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using nCrunch.VSAddIn.UI.ConfigTree.CustomEditors;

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

	public class AdditionalFilesForGridProcessingEditor : AdditionalFilesToIncludeEditor
	{
		protected override AdditionalFilesToIncludeControl GetDialog()
		{
			return null;
		}
	}
}
