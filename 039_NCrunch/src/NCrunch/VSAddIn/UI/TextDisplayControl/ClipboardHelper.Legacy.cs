/*
 * Puts text on the Windows Forms clipboard from a newly started STA thread, because Clipboard
 * calls need a single-threaded apartment. The caller does not wait for the copy to finish.
 */
namespace NCrunch.VSAddIn.UI.TextDisplayControl
{
    using System.Threading;
    using System.Windows.Forms;

    public static class ClipboardHelper
    {
        public static void SetClipboardText(string text)
        {
            Thread staThread = new Thread(_setClipboardText);
            staThread.TrySetApartmentState(ApartmentState.STA);
            staThread.Start(text);
        }

        private static void _setClipboardText(object text)
        {
            try
            {
                Clipboard.SetText((string) text, TextDataFormat.UnicodeText);
            }
            catch (System.Exception)
            {
                // Clipboard unavailable or no text given; nothing is copied.
            }
        }
    }
}
