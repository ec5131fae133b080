/*
 * Copies text to the Windows clipboard from a new thread set to single-threaded apartment, which
 * clipboard access requires, so the caller's own thread is not used.
 */
using System.Threading;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.TextDisplayControl
{
    public static class ClipboardHelper
    {
        public static void SetClipboardText(string text)
        {
            var thread = new Thread(ThreadStart);
            thread.TrySetApartmentState(ApartmentState.STA);
            thread.Start(text);
        }
        private static void ThreadStart(object parameter)
        {
            // Null or empty text, or an argument that is not a string, returns without touching
            // the clipboard.
            if (string.IsNullOrEmpty(parameter as string))
            
                return;
            try
            {
                Clipboard.SetText((string)parameter, TextDataFormat.UnicodeText);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                // Clipboard held by another application; nothing is copied.
            }
        }
    }
}
