/*
 * ToolWindowColorEditor shows a ToolWindowColorControl dialog seeded with the current
 * ToolWindowColorValues and hands back the edited values only when the dialog is confirmed.
 * ToolWindowColorValues holds one flag and four colours, all set once in the constructor behind
 * private setters, so a changed colour scheme comes back as the object the control supplies rather
 * than as edits to the old one.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
    public class ToolWindowColorEditor : CustomTypeEditor
    {
        protected override object editValue(IWindowsFormsEditorService editorService, object value)
        {
            var control = new ToolWindowColorControl();
            // The cast throws InvalidCastException if the incoming value is any other type; a null
            // value passes the cast unchanged.
            control.Colors = (ToolWindowColorValues) value;

            // Any result other than OK returns the original value, leaving the setting as it was.
            if (editorService.ShowDialog(control) == DialogResult.OK)
                value = control.Colors;

            return value;
        }
    }

    public class ToolWindowColorValues
    {
        private bool useVSColors;
        private Color toolWindowTextColor;
        private Color toolWindowBackgroundColor;
        private Color toolWindowOutputTextColor;
        private Color toolWindowOutputBackgroundColor;

        public ToolWindowColorValues(bool useVsColors, Color toolWindowTextColor, Color toolWindowBackgroundColor, Color toolWindowOutputTextColor, Color toolWindowOutputBackgroundColor)
        {
            ToolWindowTextColor = toolWindowTextColor;
            ToolWindowBackgroundColor = toolWindowBackgroundColor;
            ToolWindowOutputTextColor = toolWindowOutputTextColor;
            ToolWindowOutputBackgroundColor = toolWindowOutputBackgroundColor;

            UseVSColors = useVsColors;
        }

        public bool UseVSColors
        {
            get { return useVSColors; }
            private set { useVSColors = value; }
        }

        public Color ToolWindowTextColor
        {
            get { return toolWindowTextColor; }
            private set { toolWindowTextColor = value; }
        }

        public Color ToolWindowBackgroundColor
        {
            get { return toolWindowBackgroundColor; }
            private set { toolWindowBackgroundColor = value; }
        }

        public Color ToolWindowOutputTextColor
        {
            get { return toolWindowOutputTextColor; }
            private set { toolWindowOutputTextColor = value; }
        }

        public Color ToolWindowOutputBackgroundColor
        {
            get { return toolWindowOutputBackgroundColor; }
            private set { toolWindowOutputBackgroundColor = value; }
        }


        /// <summary>
        /// An empty string replaces the default type name wherever this value is shown as text.
        /// </summary>
        public override string ToString()
        {
            return "";
        }
    }
}
