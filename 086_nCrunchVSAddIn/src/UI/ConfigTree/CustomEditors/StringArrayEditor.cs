/*
 * A property editor that opens StringArrayControl as a modal dialog seeded with the current value.
 * It returns the edited value on OK and the original value otherwise.
 */
using System.Windows.Forms.Design;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
    public class StringArrayEditor : CustomTypeEditor
    {
        protected override object editValue(IWindowsFormsEditorService editorService, object value)
        {
            var stringArrayControl = new StringArrayControl();
            // The incoming value must be a StringArrayValue or null; the control's setter shows
            // null as an empty box.
            stringArrayControl.Value = (StringArrayValue)value;

            if (editorService.ShowDialog(stringArrayControl) == System.Windows.Forms.DialogResult.OK)
            {
                value = stringArrayControl.Value;
            }            

            return value;
        }
    }
}
