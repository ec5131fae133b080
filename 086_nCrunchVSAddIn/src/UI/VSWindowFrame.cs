/*
 * Wraps a Visual Studio window frame and caches three things read from its properties: the
 * document path, the text view and whether it counts as a code window. The constructor stores the
 * frame and calls Refresh, which fills the cache. Refresh can be called again later to re-read the
 * frame. The private helpers each read one frame property and turn a failed read into an empty
 * string or null.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.VSAddIn.UI
{
	public class VSWindowFrame
	{
		private FilePath _filePath;
		private IVsTextView _textView;
		private IVsWindowFrame _frame;
		private bool _isCodeWindow;

		public VSWindowFrame(IVsWindowFrame frame)
		{
			_frame = frame;
			Refresh();
		}

		public bool IsCodeWindow
		{
			get { return _isCodeWindow; }
		}

		private void SetCodeWindowTo(bool isCodeWindow)
		{
			_isCodeWindow = isCodeWindow;
		}

		public void Refresh()
		{
			string caption = GetCaption(_frame);
			// GetCaption returns an empty string when the property read fails, so this return
			// leaves every cached field as it was; on the first call from the constructor they
			// stay null and false.
			if (caption == string.Empty)
				return;

			if (!System.IO.Path.IsPathRooted(caption)) return;

			// Only a rooted path gets this far, so FromAbsolutePath always receives an absolute
			// path.
			_filePath = FilePath.FromAbsolutePath(caption);
			_textView = GetTextView(_frame);
			// GetContext returns an empty string when the read fails, which never equals the GUID
			// string, so a failed read marks the frame as a code window.
			SetCodeWindowTo(GetContext(_frame) != "{8239bb81-ae75-11d2-8044-00c04f8c67ce}");
		}

		public FilePath DocumentFilePath
		{
			get { return _filePath; }
		}

		public IVsTextView TextView
		{
			get { return _textView; }
		}

		private static string GetCaption(IVsWindowFrame frame)
		{
			// GetProperty returns an HRESULT; any non-zero value is treated as failure.
			if (frame.GetProperty((int)__VSFPROPID.VSFPROPID_pszMkDocument, out var result) != 0)
			{
				ServiceLocator.Get<IErrorHandler>().LogError("VSAddIn: Unable to get VSFPROPID_Caption from window frame.");
				return string.Empty;
			}
			return (string)result;
		}

		private static string GetContext(IVsWindowFrame frame)
		{
			if (frame.GetProperty((int)__VSFPROPID.VSFPROPID_pszPhysicalView, out var result) != 0)
			{
				ServiceLocator.Get<IErrorHandler>().LogError("VSAddIn: Unable to get VSFPROPID_pszClassId from window frame.");
				return string.Empty;
			}
			return (string)result;
		}

		private static object GetFrameProperty(IVsWindowFrame frame, __VSFPROPID propertyID)
		{
			if (frame.GetProperty((int)propertyID, out var propertyValue) != 0)
				propertyValue = null;

			return propertyValue;
		}

		private static IVsTextView GetTextView(IVsWindowFrame frame)
		{
			// The document view is either a text view itself or a code window that holds one; any
			// other object, or a failed read, gives null.
			var windowFrame = GetFrameProperty(frame, __VSFPROPID.VSFPROPID_DocView);

			IVsTextView textView = null;
			if (windowFrame is IVsTextView view)
			{
				textView = view;
			}
			else if (windowFrame is IVsCodeWindow window)
			{
				window.GetPrimaryView(out textView);
			}
			return textView;
		}
	}
}
