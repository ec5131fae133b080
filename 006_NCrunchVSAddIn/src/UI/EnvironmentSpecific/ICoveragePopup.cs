/*
 * Base contract for closable popups, which the other popup interfaces extend.
 */
namespace nCrunch.VSAddIn.UI.EnvironmentSpecific
{
  public interface ICoveragePopup
  {
    void ClosePopup();
  }
}
