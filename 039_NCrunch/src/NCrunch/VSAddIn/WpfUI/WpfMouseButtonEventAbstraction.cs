/*
 * Adapts WPF mouse event arguments to the mouse event abstraction. Button states and the changed
 * button are cast directly between enums, so the abstraction enums must keep WPF's numeric values.
 * Position, cursor and parent-handle calls pass straight through to WPF and the marker.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace nCrunch.VSAddIn.WpfUI
{
    public class WpfMouseButtonEventAbstraction : IMouseButtonEventAbstraction
    {
        private readonly MouseButtonEventArgs _event;
        private readonly MouseEventArgs _mouseEventArgs;

        public WpfMouseButtonEventAbstraction(MouseButtonEventArgs e)
        {
            _event = e;
            _mouseEventArgs = e;
        }

        /// <summary>
        /// Only button states and positions can be read from this constructor. _event stays null,
        /// so ChangedButton is only usable when the object was built from MouseButtonEventArgs.
        /// </summary>
        public WpfMouseButtonEventAbstraction(MouseEventArgs e)
        {
            _mouseEventArgs = e;
        }

        public MouseButtonStateAbstraction RightButton => (MouseButtonStateAbstraction) _mouseEventArgs.RightButton;
        public MouseButtonStateAbstraction MiddleButton => (MouseButtonStateAbstraction) _mouseEventArgs.MiddleButton;
        public MouseButtonStateAbstraction LeftButton => (MouseButtonStateAbstraction) _mouseEventArgs.LeftButton;
        public MouseButtonAbstraction ChangedButton => (MouseButtonAbstraction) _event.ChangedButton;
        public Point GetPosition(IInputElement relativeTo) => _mouseEventArgs.GetPosition(relativeTo);
        /// <summary>
        /// Reads the live pointer position from Mouse instead of the position recorded in the
        /// event.
        /// </summary>
        public Point GetCurrentThreadMousePosition(IInputElement relativeTo) => Mouse.GetPosition(relativeTo);
        /// <summary>
        /// OverrideCursor applies to the whole application; null restores normal cursor handling.
        /// </summary>
        public void ResetMouseCursor() => Mouse.OverrideCursor = null;
        public void SetMouseCursorToHand() => Mouse.OverrideCursor = Cursors.Hand;
        public IntPtr GetParentHandle(WpfCoverageMarker marker) => marker.GetParentWindowHandle();
    }
}
