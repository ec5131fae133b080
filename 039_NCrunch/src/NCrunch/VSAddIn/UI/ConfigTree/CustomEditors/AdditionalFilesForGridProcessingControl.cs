/*
 * Reuses the additional-files editor control and only replaces its two help texts, so it describes
 * files copied to a remote workstation for tests.
 */
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
    public class AdditionalFilesForGridProcessingControl : AdditionalFilesToIncludeControl
    {
        protected override void overrideHelpText()
        {
            TopLabel.Text = "The following additional files will be included in the transferred solution package (e.g. web.config).";
            Text = "These files will be transfered to the remote workstation, and will be visible to the runtime NUnit tests being executed.";
        }
    }
}
