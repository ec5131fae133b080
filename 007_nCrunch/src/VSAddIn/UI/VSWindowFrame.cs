/*
 * Wraps a Visual Studio window frame and caches its document path, text view and whether it is a
 * code window. The constructor calls Refresh, which reads these through frame properties.
 */
using nCrunch.Common;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using nCrunch.Common.IO;

namespace nCrunch.VSAddIn.UI
{
    public class VSWindowFrame
    {
        private FilePath _documentFilePath;
        private IVsTextView _textView;
        private readonly IVsWindowFrame _frame;

        public VSWindowFrame(IVsWindowFrame frame)
        {
            _frame = frame;
            Refresh();
        }

        public bool IsCodeWindow { get; private set; }

        public void Refresh()
        {
            string filePath = getDocumentName(_frame);
            // A "Stub" document or a path that is not rooted stops Refresh early and keeps the
            // previous values, which are null and false for a new instance. When the name lookup
            // fails it returns an empty string, which is not rooted, so Refresh stops here in that
            // case too.
            if (filePath == "Stub") return;
            if (!System.IO.Path.IsPathRooted(filePath)) return;

            _documentFilePath = FilePath.FromAbsolutePath(filePath);
            _textView = getTextView(_frame);
            // Any physical view other than "Form" counts as a code window, including the empty
            // string returned when the lookup fails.
            IsCodeWindow = getWindowType(_frame) != "Form";
        }

        public FilePath DocumentFilePath => _documentFilePath;

        public IVsTextView TextView => _textView;

        private static string getDocumentName(IVsWindowFrame frame)
        {
            object windowCaption;
            
            // A failed lookup logs an error, unlike getPropertyWithTolerance, which returns null
            // silently.
            if (frame.GetProperty((int)__VSFPROPID.VSFPROPID_pszMkDocument, out windowCaption) != VSConstants.S_OK)
            {
                ServiceLocator.Get<IErrorHandler>().LogError("Unable to identify document name for frame");
                return string.Empty;
            }

            return (string)windowCaption;
        }

        private static string getWindowType(IVsWindowFrame frame)
        {
            object windowType;
            
            if (frame.GetProperty((int)__VSFPROPID.VSFPROPID_pszPhysicalView, out windowType) != VSConstants.S_OK)
            {
                ServiceLocator.Get<IErrorHandler>().LogError("Unable to identify window type for frame");
                return string.Empty;
            }

            return (string)windowType;
        }

        /// <summary>
        /// Returns null when the property cannot be read and does not log anything.
        /// </summary>
        private static object getPropertyWithTolerance(IVsWindowFrame frame, __VSFPROPID propertyId)
        {
            object propertyValue;
            if (frame.GetProperty((int)propertyId, out propertyValue) != VSConstants.S_OK)
                propertyValue = null;

            return propertyValue;
        }

        private static IVsTextView getTextView(IVsWindowFrame frame)
        {
            object docView = getPropertyWithTolerance(frame, __VSFPROPID.VSFPROPID_DocView);

            IVsTextView textView = null;
            // The document view may be a text view itself, or a code window whose primary view is
            // taken. Any other kind of view, or null, gives a null text view.
            if (docView is IVsTextView)
                textView = (IVsTextView)docView;
            else if (docView is IVsCodeWindow)
                ((IVsCodeWindow)docView).GetPrimaryView(out textView);

            return textView;
        }
    }
}
