/*
 * Host-independent mouse button state: Released is zero and Pressed is one.
 */
namespace nCrunch.VSAddIn.WpfUI
{
  public enum MouseButtonStateAbstraction : int
  {
    Released = 0,
    Pressed = 1,
  }
}
