/*
 * Declares a tool window that exposes its control and a callback run after a menu option is
 * selected.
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
