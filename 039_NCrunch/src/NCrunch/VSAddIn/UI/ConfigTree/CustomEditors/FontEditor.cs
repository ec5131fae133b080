/*
 * Lets a property grid pick a font. A standard FontDialog, limited to fixed-pitch fonts, is seeded
 * with the current FontValue's font, and a new FontValue is returned only on OK. FontValue
 * displays as the font name, a comma and its size.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
    public class FontEditor : CustomTypeEditor
    {
        protected override object editValue( IWindowsFormsEditorService editorService, object value )
        {
            var dialog = new FontDialog
                         {
                             FixedPitchOnly = true,
                             Font = ( (FontValue) value ).Font
                         };
            // The dialog is shown through its own ShowDialog rather than through editorService.
            if ( dialog.ShowDialog() == DialogResult.OK )
                value = new FontValue( dialog.Font );

            return value;
        }
    }

    public class FontValue
    {
        public FontValue( Font font )
        {
            Font = font;
        }

        public Font Font { get; private set; }

        public override string ToString()
        {
            return Font.Name + ", " + Font.Size;
        }
    }
}
