/*
 * Fixed snapshot of a mouse-button event built from values supplied by Rider, behind the same
 * interface as the WPF wrapper. Button states, changed button and window handle are set once in
 * the constructor. Position queries return the stored marker-relative point whatever element is
 * passed. Cursor changes do nothing, and the parent handle is the stored one rather than one
 * looked up from the marker.
 */
using System;
using System.Windows;

namespace nCrunch.VSAddIn.WpfUI
{
    public class RiderMouseButtonEventAbstraction : IMouseButtonEventAbstraction
    {
        /// <summary>
        /// Arguments run right, middle, left, which differs from the property order below; callers
        /// must pass them in this order.
        /// </summary>
        public RiderMouseButtonEventAbstraction(MouseButtonStateAbstraction rightButton, MouseButtonStateAbstraction middleButton, MouseButtonStateAbstraction leftButton,
            MouseButtonAbstraction changedButton, Point relativeMousePosition, Point screenMousePosition, IntPtr parentWindowHandle)
        {
            _screenMousePosition = screenMousePosition;
            _relativeMousePosition = relativeMousePosition;
            RightButton = rightButton;
            MiddleButton = middleButton;
            LeftButton = leftButton;
            ChangedButton = changedButton;
            ParentWindowHandle = parentWindowHandle;
        }

        public MouseButtonStateAbstraction RightButton { get; }
        public MouseButtonStateAbstraction MiddleButton { get; }
        public MouseButtonStateAbstraction LeftButton { get; }
        public MouseButtonAbstraction ChangedButton { get; }
        public IntPtr ParentWindowHandle { get; }

        /// <summary>
        /// relativeTo is ignored; the point is always the one given at construction.
        /// </summary>
        public Point GetPosition(IInputElement relativeTo)
        {
            return _relativeMousePosition;
        }

        /// <summary>
        /// Returns the same stored point as GetPosition rather than a live mouse position.
        /// </summary>
        public Point GetCurrentThreadMousePosition(IInputElement relativeTo)
        {
            return _relativeMousePosition;
        }

        #region Rider cannot control the mouse

        public void ResetMouseCursor()
        {
        }

        public void SetMouseCursorToHand()
        {
            // rider cannot do that
        }

        /// <summary>
        /// The marker argument is ignored; the stored handle is returned.
        /// </summary>
        public IntPtr GetParentHandle(WpfCoverageMarker marker)
        {
            return ParentWindowHandle;
        }

        #endregion

        private readonly Point _relativeMousePosition;
        private readonly Point _screenMousePosition;
    }
}
