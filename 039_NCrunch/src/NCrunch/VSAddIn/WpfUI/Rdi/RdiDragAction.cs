/*
 * Moves a UI element on a canvas while the left mouse button stays down, polling the mouse every
 * 20 ms on a thread-pool timer and applying each move on the element's dispatcher. StartDragAction
 * records the mouse position relative to the owner and starts the timer, and each tick shifts the
 * owner's canvas left and top by how far the mouse has moved from that recorded point. The new
 * position is reported through OnPositionChanged. StopDragAction disposes the timer and clears the
 * shared static drag marker; a tick also calls it when it finds the button released.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using nCrunch.Common;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiDragAction
    {
        /// <summary>
        /// Shared by all instances so DragInProgress can be answered statically; the most recently
        /// started drag replaces it, and StopDragAction on any instance sets it to null.
        /// </summary>
        private static volatile RdiDragAction _dragInProgress;
        private readonly UIElement _owner;
        private readonly RdiRenderingSystem _renderingSystem;
        /// <summary>
        /// Mouse position relative to the owner when the drag started; null while no drag runs,
        /// which makes any tick still queued return without moving anything.
        /// </summary>
        private Point? _dragOffset;
        private Timer _dragTimer;

        public RdiDragAction(UIElement owner, RdiRenderingSystem renderingSystem)
        {
            _owner = owner;
            _renderingSystem = renderingSystem;
        }

        public OnDragPositionChanged OnPositionChanged { get; set; }

        public static bool DragInProgress
        {
            get { return _dragInProgress != null; }
        }

        public void StartDragAction()
        {
            _dragOffset = _renderingSystem.GetMousePosition(_owner);
            // Due time 0 and period 20 ms: the first check runs at once and then repeats on a
            // thread-pool thread, which is why checkDragPosition marshals its work to the owner's
            // dispatcher.
            _dragTimer = new Timer(checkDragPosition, null, 0, 20);
            _dragInProgress = this;
        }

        public void StopDragAction()
        {
            if (_dragTimer != null) _dragTimer.Dispose();
            _dragTimer = null;
            _dragOffset = null;
            _dragInProgress = null;
        }

        private void checkDragPosition(object state)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                _owner.Dispatcher.InvokeASync(() =>
                {
                    if (!_dragOffset.HasValue || _owner.Visibility == Visibility.Hidden)
                        return;

                    if (!_renderingSystem.IsLeftMousButtonPressed(null))
                    {
                        // Really weird bug - a left click down causes a mouse leave event and then a mouse enter event after animation is complete
                        // so mouse is never unlocked.
                        //Check button is pressed instead of if out of bounds
                        StopDragAction();
                        return;
                    }

                    // Example: offset (10,5), mouse now at (14,5) relative to an owner at left 100
                    // gives x = 104. Once the owner has moved, the mouse is back at the offset
                    // relative to it, so a still mouse causes no further movement. A negative x is
                    // clamped to 0.
                    var mousePosition = _renderingSystem.GetMousePosition(_owner);
                    var x = Canvas.GetLeft(_owner) + mousePosition.X - _dragOffset.Value.X;
                    if (x < 0) x = 0;

                    Canvas.SetLeft(_owner, x);

                    var y = Canvas.GetTop(_owner) + (mousePosition.Y - _dragOffset.Value.Y);
                    // Top is not clamped here; GetTopForControl decides the final top from the raw
                    // y, and that result rather than y is what is set and reported.
                    var newTop = _renderingSystem.GetTopForControl(y, _owner);
                    Canvas.SetTop(_owner, newTop);

                    if (OnPositionChanged != null)
                        OnPositionChanged(new Point(x, newTop));
                });
            }, null);
        }

        /// <summary>
        /// Receives the owner's canvas left and top after every tick that gets past the checks,
        /// even if neither value changed.
        /// </summary>
        public delegate void OnDragPositionChanged(Point newPosition);
    }
}
