/*
 * Drags a UI element on its canvas by polling the mouse every 20 ms on a timer rather than
 * handling mouse-move events. Each tick marshals to the owner's dispatcher and moves the owner by
 * how far the cursor has moved from its grab point. Left is clamped at 0, and top is passed
 * through the rendering system. Releasing the left button ends the drag. A static field records
 * the active drag so other code can ask whether any drag is under way.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using nCrunch.Common;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiDragAction
    {
        public delegate void OnDragPositionChanged(Point newPosition);

        /// <summary>
        /// This is static and volatile because it is written from dispatcher callbacks and read
        /// through DragInProgress from anywhere; it records only the most recently started drag.
        /// </summary>
        private static volatile RdiDragAction _dragInProgress;

        private readonly UIElement _owner;
		private readonly RdiRenderingSystem _renderingSystem;
	    private Point? _dragOffset;

        public RdiDragAction(UIElement owner, RdiRenderingSystem renderingSystem)
        {
			_owner = owner;
		    _renderingSystem = renderingSystem;
        }

        private Timer _dragTimer;

        public OnDragPositionChanged OnPositionChanged { get; set; }

        public static bool DragInProgress
        {
            get { return _dragInProgress != null; }
        }

        public void StartDragAction()
        {
	        // This is the cursor position relative to the owner at the start, so the grab point
	        // stays under the cursor while dragging.
	        _dragOffset = _renderingSystem.GetMousePosition(_owner);
            // A System.Threading.Timer fires immediately and then every 20 ms on a thread-pool
            // thread, which is why each tick dispatches to the UI thread.
            _dragTimer = new Timer(checkDragPosition, null, 0, 20);
            _dragInProgress = this;
        }

        public void StopDragAction()
        {
            _dragTimer?.Dispose();
            _dragTimer = null;
            _dragOffset = null;
            _dragInProgress = null;
        }

        private void checkDragPosition(object state)
        {
            ErrorHandler.DoWithErrorHandling(checkDragPositionUnsafe);
        }

        private void checkDragPositionUnsafe()
        {
            _owner.Dispatcher.InvokeASync(() =>
               {
                   // Ticks queued before StopDragAction find the offset null and do nothing;
                   // hidden owners are not moved.
                   if (_dragOffset == null || _owner.Visibility == Visibility.Hidden)
                       return;

                   if (!_renderingSystem.IsLeftMousButtonPressed(null))
                   {
                       StopDragAction();
                       return;
                   }

                   var mousePosition = _renderingSystem.GetMousePosition(_owner);

                   // Example: owner at left 50, cursor now 30 px into the owner, grabbed at 10 px,
                   // gives 50 + 30 - 10 = 70; any result below 0 is clamped to 0.
                   var leftToUse = Canvas.GetLeft(_owner) + mousePosition.X - _dragOffset.Value.X;
                   if (leftToUse < 0)
                       leftToUse = 0;

                   Canvas.SetLeft(_owner, leftToUse);

                   var topToUse = Canvas.GetTop(_owner) + (mousePosition.Y - _dragOffset.Value.Y);
	               // The rendering system may adjust the raw top, and the adjusted value is both
	               // applied and reported to OnPositionChanged.
	               var calibratedTopToUse = _renderingSystem.GetTopForControl(topToUse, _owner);

				   Canvas.SetTop(_owner, calibratedTopToUse);

                   if (OnPositionChanged != null)
                       OnPositionChanged(new Point(leftToUse, calibratedTopToUse));
               });
        }
    }
}
