/*
 * Puts text on the Windows clipboard from a separate thread and returns without waiting for it; a
 * null text leaves the clipboard untouched.
 */
using System.Threading;
using System.Windows.Forms;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.TextDisplayControl
{
    public static class ClipboardHelper
    {
        public static void SetClipboardText(string text)
        {
            var thread = new Thread((object param) => {
                ErrorHandler.DoWithErrorHandling(() =>
                {
                    if (param == null)
                        return;

                    string sparam = (string)param;

                    Clipboard.Clear();
                    Clipboard.SetText(sparam, TextDataFormat.UnicodeText);
                });
            });
            // Clipboard calls need a single-threaded apartment, and it must be set before Start.
            thread.TrySetApartmentState(ApartmentState.STA);
            thread.Start(text);
        }
    }
}
