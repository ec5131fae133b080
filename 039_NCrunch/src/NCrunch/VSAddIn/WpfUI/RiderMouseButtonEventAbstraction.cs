/*
 * Implements the mouse event abstraction from fixed values captured at construction instead of
 * live WPF input, for events that come from Rider. Both position queries return the stored
 * marker-relative point, and the cursor methods do nothing.
 */
using System;
using System.Windows;

namespace nCrunch.VSAddIn.WpfUI
{
    public class RiderMouseButtonEventAbstraction : IMouseButtonEventAbstraction
    {
        private readonly Point _relativeMousePosition;
        private readonly Point _screenMousePosition;

        public RiderMouseButtonEventAbstraction(
            MouseButtonStateAbstraction rightButton, 
            MouseButtonStateAbstraction middleButton, 
            MouseButtonStateAbstraction leftButton,
            MouseButtonAbstraction changedButton,
            Point relativeMousePosition,
            Point screenMousePosition,
            IntPtr parentWindowHandle)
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
        /// relativeTo is ignored, because the stored point is already relative to the marker.
        /// </summary>
        public Point GetPosition(IInputElement relativeTo) => _relativeMousePosition;
        /// <summary>
        /// Unlike the WPF implementation, this returns the same stored point rather than reading
        /// the live pointer position.
        /// </summary>
        public Point GetCurrentThreadMousePosition(IInputElement relativeTo) => _relativeMousePosition;
        /// <summary>
        /// Both cursor calls are no-ops here, whereas the WPF implementation sets
        /// Mouse.OverrideCursor.
        /// </summary>
        public void ResetMouseCursor() {}
        public void SetMouseCursorToHand(){}
        /// <summary>
        /// Returns the handle passed in at construction whatever marker is given.
        /// </summary>
        public IntPtr GetParentHandle(WpfCoverageMarker marker) => ParentWindowHandle;
    }
}
