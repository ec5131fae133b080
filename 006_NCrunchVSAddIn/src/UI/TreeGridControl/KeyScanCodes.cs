/*
 * Byte keyboard scan codes from PC set 1 for the navigation keys and left Shift; these are not
 * Windows virtual key codes.
 */
namespace nCrunch.VSAddIn.UI.TreeGridControl
{
  public static class KeyScanCodes
  {
    public const byte UpArrow = 72;
    public const byte DownArrow = 80;
    public const byte LeftArrow = 75;
    public const byte RightArrow = 77;
    public const byte PageUp = 73;
    public const byte PageDown = 81;
    public const byte Home = 71;
    public const byte End = 79;
    public const byte Shift = 42;
  }
}
