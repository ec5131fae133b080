/*
 * Host-independent mouse button identifiers, with None meaning no button.
 */
namespace nCrunch.VSAddIn.WpfUI
{
  public enum MouseButtonAbstraction : int
  {
    Left = 0,
    Middle = 1,
    Right = 2,
    None = 3,
  }
}
