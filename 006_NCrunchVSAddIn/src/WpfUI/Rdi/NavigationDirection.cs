/*
 * Navigation direction, forwards or backwards, with NotApplicable as the zero default.
 */
namespace nCrunch.VSAddIn.WpfUI.Rdi
{
  public enum NavigationDirection : int
  {
    NotApplicable = 0,
    Forwards = 1,
    Backwards = 2,
  }
}
