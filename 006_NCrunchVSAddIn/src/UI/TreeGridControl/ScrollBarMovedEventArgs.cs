/*
 * Carries a scroll bar's new position and maximum for a scroll-moved event; the constructor takes
 * position before maximum.
 */
using System;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    public class ScrollBarMovedEventArgs : EventArgs
    {
        public int Maximum { get; }
        public int Position { get; }

        public ScrollBarMovedEventArgs(int position, int maximum)
        {
            Maximum = maximum;
            Position = position;
        }
    }
}
