/*
 * Adapts WPF mouse event arguments to the shared mouse-button abstraction. It reads button states
 * and position from the wrapped event args. It reads the live mouse position and sets the cursor
 * through the global Mouse class. The parent window handle comes from the marker itself.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace nCrunch.VSAddIn.WpfUI
{
    public class WpfMouseButtonEventAbstraction : IMouseButtonEventAbstraction
    {
        /// <summary>
        /// Set only by the MouseButtonEventArgs constructor; ChangedButton reads it, so it needs an
        /// instance made with that constructor.
        /// </summary>
        private readonly MouseButtonEventArgs _event;
        private readonly MouseEventArgs _mouseEventArgs;

        public WpfMouseButtonEventAbstraction(MouseButtonEventArgs e)
        {
            _event = e; 
            _mouseEventArgs = e;
        }

        public WpfMouseButtonEventAbstraction(MouseEventArgs e)
        {
            _mouseEventArgs = e;
        }

        /// <summary>
        /// Direct enum casts; this relies on the abstraction enums sharing WPF's numeric values.
        /// </summary>
        public MouseButtonStateAbstraction RightButton => (MouseButtonStateAbstraction)_mouseEventArgs.RightButton;
        public MouseButtonStateAbstraction MiddleButton => (MouseButtonStateAbstraction)_mouseEventArgs.MiddleButton;
        public MouseButtonStateAbstraction LeftButton => (MouseButtonStateAbstraction)_mouseEventArgs.LeftButton;
        public MouseButtonAbstraction ChangedButton => (MouseButtonAbstraction)_event.ChangedButton;

        public Point GetPosition(IInputElement relativeTo)
        {
            return _mouseEventArgs.GetPosition(relativeTo);
        }

        /// <summary>
        /// Unlike GetPosition, which reads the position stored in the event, this reads where the
        /// mouse is now.
        /// </summary>
        public Point GetCurrentThreadMousePosition(IInputElement relativeTo)
        {
            return Mouse.GetPosition(relativeTo);
        }

        public void ResetMouseCursor()
        {
            // Setting OverrideCursor to null lets elements' own cursors apply again; the override
            // is application-wide.
            Mouse.OverrideCursor = null;
        }

        public void SetMouseCursorToHand()
        {
            Mouse.OverrideCursor = Cursors.Hand;
        }

        public IntPtr GetParentHandle(WpfCoverageMarker marker)
        {
            return marker.GetParentWindowHandle();
        }
    }
}
