/*
 * Tool window contract: supplies its WinForms control and reacts after a menu option is selected.
 */
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI
{
    public interface IToolWindowWithMenuOptions
    {
        void AfterToolMenuOptionSelected();
        Control GetControl();
    }
}
