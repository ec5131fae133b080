/*
 * Wraps ConfigurationWindow in a tool window pane, and overrides only the bitmap index that the
 * generic base class asks for.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSIntegration.WindowPanes;

namespace nCrunch.VSIntegration
{
    [Guid("8BAFA59A-D812-4746-8428-E76A063CAFA3")]
    public class ComponentConfigToolWindowPane : CrunchToolWindowPane<ConfigurationWindow>
    {
        protected override int GetBitmapIndex()
        {
            // Index 3. The sibling panes use 0, 1, 2, 4 and 5.
            return 3;
        }
    }
}
