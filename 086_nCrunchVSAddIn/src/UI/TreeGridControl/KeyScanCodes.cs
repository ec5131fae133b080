/*
 * Set 1 PC keyboard scan codes for the arrow, Page Up, Page Down, Home and End keys and left
 * Shift, held as byte constants so they can be compared directly against scan code bytes.
 */
namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    public static class KeyScanCodes
    {
        public const byte UpArrow = 0x48;
        public const byte DownArrow = 0x50;
        public const byte LeftArrow = 0x4B;
        public const byte RightArrow = 0x4D;
        public const byte PageUp = 0x49;
        public const byte PageDown = 0x51;
        public const byte Home = 0x47;
        public const byte End = 0x4F;
        public const byte Shift = 0x2A;
    }
}
