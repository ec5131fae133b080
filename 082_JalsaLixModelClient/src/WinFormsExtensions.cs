/*
 * Shows a form modally, owned by a raw window handle, and keeps it above other windows until it is
 * first activated. The Activated handler removes itself so this happens only once, then queues a
 * UI action that clears TopMost. NativeHandle wraps the raw handle so it can serve as the dialog's
 * owner.
 */
namespace JalsaLix.Model.Client;

using System;
using System.Windows.Forms;

using nCrunch.Common;

public static class WinformsExtensions
{
    public static DialogResult ShowDialogInFront(this Form form, IntPtr windowHandle)
    {
        form.Activated += Form_Activated;
        form.TopMost = true;

        return form.ShowDialog(new NativeHandle(windowHandle));
    }

    private static void Form_Activated(object sender, EventArgs e)
    {
        var form = (Form) sender;
        form.Activated -= Form_Activated;

        QueuedActionHandler.QueueUIAction(() =>
        {
            form.TopMost = false;
        }, false);
    }

    private class NativeHandle : IWin32Window
    {
        private readonly IntPtr _hWnd;
        public NativeHandle(IntPtr hWnd)
        {
            _hWnd = hWnd;
        }
        public IntPtr Handle => _hWnd;
    }
}
