/*
 * Lets a property grid edit an array of FileSpec entries. editValue fills a FileSpecControl from
 * the current FileSpecValue and shows it modally through the editor service. Only on OK does it
 * wrap the edited array in a new FileSpecValue, so a cancel returns the original object. GetDialog
 * is virtual so a subclass can supply the control.
 */
using System.Drawing.Design;
using nCrunch.Common.IO;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
    public class FileSpecEditor : CustomTypeEditor
    {
        protected override object editValue( IWindowsFormsEditorService editorService, object value )
        {
            var dialog = GetDialog();
            // A null value gives the dialog null FileSpecs through the null-conditional access.
            dialog.FileSpecs = ((FileSpecValue) value)?.FileSpecs;

            if ( editorService.ShowDialog( dialog ) == DialogResult.OK )
                value = new FileSpecValue( dialog.FileSpecs );

            return value;
        }

        protected virtual FileSpecControl GetDialog()
        {
            return new FileSpecControl();
        }
    }

    public class FileSpecValue
    {
        public FileSpecValue( FileSpec[] fileSpecs )
        {
            FileSpecs = fileSpecs;
        }

        public FileSpec[] FileSpecs { get; private set; }

        public override string ToString()
        {
            if ( FileSpecs.Length == 0 )
                return "(no files)";   

            // With exactly one entry the condition passed to PluraliseWhere is false; any larger
            // count passes true.
            return FileSpecs.Length + " " + "expression".PluraliseWhere( FileSpecs.Length > 1 );
        }
    }
}
