/*
 * Wraps a Visual Studio window frame behind IVsWindowFrameWrapper, exposing only Show, which
 * forwards to the frame.
 */
using Microsoft.VisualStudio.Shell.Interop;
using nCrunch.VSAddIn;

namespace nCrunch.VSIntegration2008
{
    public class VsWindowFrameWrapper : IVsWindowFrameWrapper
    {
        private readonly IVsWindowFrame data;

        public VsWindowFrameWrapper(IVsWindowFrame paneFrame)
        {
            data = paneFrame;
        }

        public void Show()
        {
            int retVal = data.Show();
        }
    }
}
