/*
 * Main menu command that opens the bug report window, owned by whichever window is in the
 * foreground at the moment of the click.
 */
using System.ComponentModel.Design;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    public class SubmitBugReportMenuOption : IMainMenuOption
    {
        public void OnOptionSelected(object sender, System.EventArgs e)
        {
            // The foreground window handle is wrapped so the new window is shown as owned by it.
            new SubmitBugReportWindow().Show(new Win32.NativeHandle(Win32.GetForegroundWindow()));
        }

        public void OnMainMenuCreated()
        {
        }

        public int GetMainMenuId
        {
            get { return 768; }
        }

        public CommandID CommandID { get; set; }

        public bool IsVisibleByDefault => true;
        public bool IsEnabledByDefault => true;
    }
}
