/*
 * Detects a double click by checking each plain click against the last recorded click, using the
 * system double-click time and size.
 */
using System;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects
{
    public class DoubleClickDetector
    {
        public bool CheckForDoubleClick(int viewX, int viewY, ClickType clickType)
        {
            if (clickType != ClickType.Click)
                return false;

            // _last starts as DateTime.MinValue, so the first click can never match.
            if ((DateTime.UtcNow - _last).TotalMilliseconds < SystemInformation.DoubleClickTime &&
                Math.Abs(viewX - _lastX) <= SystemInformation.DoubleClickSize.Width &&
                Math.Abs(viewY - _lastY) <= SystemInformation.DoubleClickSize.Height)
            {
                return true;
            }
            // Only a click that does not match becomes the new reference point.
            _last = DateTime.UtcNow;
            _lastX = viewX;
            _lastY = viewY;
            return false;
        }

        private int _lastX;
        private int _lastY;
        private DateTime _last;
    }
}
