/*
 * Carries a scroll bar's position and maximum to event handlers as two read-only values.
 */
using System;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    public class ScrollBarMovedEventArgs : EventArgs
    {
        private readonly int fMaximum;
        private readonly int fPosition;

        /// <summary>
        /// Both values are stored exactly as passed. The fields are readonly, so the constructor is
        /// the only place they are set.
        /// </summary>
        public ScrollBarMovedEventArgs( int position, int maximum )
        {
            fMaximum = maximum;
            fPosition = position;
        }

        public int Maximum
        {
            get
            {
                return fMaximum;
            }
        }

        public int Position
        {
            get
            {
                return fPosition;
            }
        }
    }
}
