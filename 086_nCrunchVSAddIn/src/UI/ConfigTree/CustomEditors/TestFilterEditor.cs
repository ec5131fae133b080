/*
 * A property editor for test filters. It shows a TestFilterWindow built from the current
 * SelectorNode and returns the window's SelectorNode when the dialog closes with OK; any other
 * result keeps the original value.
 */
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using nCrunch.Client.Model;
using nCrunch.Client.Model.TestSelectorExpressions;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
    public class TestFilterEditor : CustomTypeEditor
    {
        /// <summary>
        /// The modal style makes the property grid offer a button that opens a dialog rather than a
        /// drop-down.
        /// </summary>
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        protected override object editValue(IWindowsFormsEditorService editorService, object value)
        {
            var testFilterControl = new TestFilterWindow((SelectorNode)value);

            if (editorService.ShowDialog(testFilterControl) == DialogResult.OK)
                value = testFilterControl.SelectorNode;

            return value;
        }       
    }
}
