/*
 * Wraps a Visual Studio window frame behind IVsWindowFrameWrapper so callers can show it without
 * using the shell interop types.
 */
using Microsoft.VisualStudio.Shell.Interop;
using nCrunch.Client;

namespace nCrunch.VSIntegration2010
{
    public class VsWindowFrameWrapper : IVsWindowFrameWrapper
    {
        private readonly IVsWindowFrame _paneFrame;

        public VsWindowFrameWrapper(IVsWindowFrame paneFrame)
        {
            _paneFrame = paneFrame;
        }

        public void Show()
        {
            _paneFrame.Show();
        }
    }
}
