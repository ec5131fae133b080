/*
 * Redirects GetCursorPos calls in this process to a replacement that reads the cursor position
 * through GetCursorInfo. FixUpGetCursorPos starts a background thread that installs the EasyHook
 * hook, keeps it in a field and then suspends itself.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using EasyHook;
using NCrunch.Common;
using NCrunch.VSAddIn.UI;

namespace nCrunch.VSAddIn
{
    public class LaaFix
    {
        public const string HookThreadName = "LAAFix";
        private LocalHook _myHook;
        private Thread _myThread;

        public void FixUpGetCursorPos()
        {
            _myThread  = new Thread(() =>
            {
                try
                {
                    _myHook = LocalHook.Create(
                        LocalHook.GetProcAddress(@"USER32.dll", "GetCursorPos"),
                        new GetCursorPosDelegate(MyGetCursorPos),
                        this);

                    // An exclusive ACL applies the hook to every thread except those listed, and
                    // EasyHook treats 0 as the calling thread, so only the installing thread keeps
                    // the unhooked function.
                    _myHook.ThreadACL.SetExclusiveACL(new Int32[] {0});
                    Thread.CurrentThread.Suspend();
                }
                catch { }
            });
            _myThread.Name = ay.oh(-1066157616);
            _myThread.Start();
        }

        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
        private delegate Boolean GetCursorPosDelegate(out Win32.POINT lpPoint);

        /// <summary>
        /// On failure it returns false with a zeroed point, because the out parameter must be
        /// assigned on every path.
        /// </summary>
        static Boolean MyGetCursorPos(out Win32.POINT p)
        {
            var cInfo = new Win32.CURSORINFO();
            // GetCursorInfo needs cbSize set to the structure's marshalled size before the call.
            cInfo.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(cInfo);
            if (Win32.GetCursorInfo(out cInfo))
            {
                Win32.POINT point = new Win32.POINT();
                point.X = cInfo.ptScreenPos.X;
                point.Y = cInfo.ptScreenPos.Y;
                p = point;
                return true;
            }
            p = new Win32.POINT();
            return false;
        }
    }
}
