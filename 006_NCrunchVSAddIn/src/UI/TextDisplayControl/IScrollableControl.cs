/*
 * Declares a control that can be told to scroll.
 */
namespace nCrunch.VSAddIn.UI.TextDisplayControl
{
  public interface IScrollableControl
  {
    void Scroll();
  }
}
