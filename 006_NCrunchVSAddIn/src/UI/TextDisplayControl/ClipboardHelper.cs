using nCrunch.Common;
using System;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.TextDisplayControl
{
	public static class ClipboardHelper
	{
		public static void SetClipboardText(string text)
		{
            
			// The clipboard needs an STA thread; a dedicated thread lets callers on any apartment
			// copy text. The call returns before the copy finishes.
			System.Threading.Thread staThread = new System.Threading.Thread(staThreadStart);
			staThread.TrySetApartmentState(System.Threading.ApartmentState.STA);
			staThread.Start(text);
		}

		private static void staThreadStart(object param)
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				if (param == null)
					return;

				var text = (String) param;
				// The clipboard is cleared first so data left from a previous copy does not remain
				// alongside the new text.
				Clipboard.Clear(); // Must clear clipboard out first since MSFT's impl of SetText doesn't erase previous cb format associations
				Clipboard.SetText(text, TextDataFormat.UnicodeText);
			});
		}
	}
}
