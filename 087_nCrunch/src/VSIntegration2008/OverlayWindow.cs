/*
 * Subclasses an existing window handle and sends each message through two events: a filter run
 * before the original window procedure, which can consume the message, and a callback run after
 * it. OnMessage is the IWindowTarget entry point, and it logs exceptions instead of letting them
 * escape.
 */
using System;
using System.Windows.Forms;

namespace nCrunch.VSIntegration2008
{
    internal sealed class OverlayWindow : NativeWindow, IWindowTarget
    {
        public delegate bool MessageFilter(ref Message m);
        public delegate void MessageCallback(ref Message m);

        public event MessageFilter BeforeSubclassedMessage;
        public event MessageCallback SubclassedWindowMessage;

        public OverlayWindow(IntPtr hwnd)
        {
            AssignHandle(hwnd);
        }

        protected override void WndProc(ref Message m)
        {
            // Both events are invoked directly, so each must have a subscriber before messages
            // arrive; a true result skips both the original procedure and the callback.
            if (!BeforeSubclassedMessage(ref m))
            {
                base.WndProc(ref m);
                SubclassedWindowMessage(ref m);
            }
        }

        public void OnHandleChange(IntPtr newHandle)
        {
        }

        public void OnMessage(ref Message m)
        {
            try
            {
                WndProc(ref m);
            }
            catch (Exception ex)
            {
                nCrunch.Common.ServiceLocator.Get<nCrunch.Common.IErrorHandler>().LogException(ex);
            }
        }
    }
}
