/*
 * Recognizes a double click from successive mouse-down events by comparing each press with the
 * last recorded press against the system double-click time and distance limits.
 */
using System;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects
{
    public class DoubleClickDetector
    {
        private int _lastClickX;
        private int _lastClickY;
        private DateTime _lastClickTime;

        public bool CheckForDoubleClick(int viewX, int viewY, ClickType clickType)
        {
            if (clickType != ClickType.OnDown)
                return false;

            // The stored time starts at DateTime.MinValue, so the first press never matches. A
            // matching press returns true without replacing the stored press.
            if ((DateTime.UtcNow - _lastClickTime).TotalMilliseconds < SystemInformation.DoubleClickTime)
            {
                if (Math.Abs(viewX - _lastClickX) <= SystemInformation.DoubleClickSize.Width)
                {
                    if (Math.Abs(viewY - _lastClickY) <= SystemInformation.DoubleClickSize.Height)
                        return true;
                }
            }

            _lastClickTime = DateTime.UtcNow;
            _lastClickX = viewX;
            _lastClickY = viewY;

            return false;
        }
    }
}
