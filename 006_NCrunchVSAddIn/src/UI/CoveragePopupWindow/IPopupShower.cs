/*
 * Declares setting up and showing a coverage popup at a position and top offset, with an
 * isFakeShow flag.
 */
using System.Drawing;

namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
  public interface IPopupShower
  {
    void SetupAndShow( Point position, CoveragePopupWindow coveragePopupWindow, int top, bool isFakeShow );
  }
}
