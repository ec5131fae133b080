/*
 * Delays opening a popup until the mouse rests. Set records the cursor position and starts a
 * one-shot 100 ms timer, replacing any earlier one. When the timer fires, a check queued to the UI
 * thread opens the popup only if the cursor has not moved, so calling Set again before then
 * restarts the delay.
 */
using System;
using System.Threading;
using System.Windows;
using nCrunch.Core.Threading;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiPopupOpener
    {
        private readonly Action _openToolTipAction;
        private Timer _timer;
        private Point _cursorPosition;
        private readonly UIElement _context;
        private readonly RdiRenderingSystem _renderingSystem;

        public RdiPopupOpener(UIElement context, Action openToolTipAction, RdiRenderingSystem renderingSystem)
        {
            _renderingSystem = renderingSystem;
            _context = context;
            _openToolTipAction = openToolTipAction;
        }

        public void Set()
        {
            // The lock guards _timer and _cursorPosition, which the queued callback also reads.
            lock(this)
            {
                _timer?.Dispose();
                _cursorPosition = _renderingSystem.GetMousePosition(_context);
                // A period of Timeout.Infinite makes the timer fire once.
                _timer = new Timer(timerCallback, null, 100, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so the position check and the action are queued onto the
        /// UI thread.
        /// </summary>
        private void timerCallback(object state)
        {
            QueuedActionHandler.QueueUIAction(() =>
            {
                lock (this)
                {
                    _timer?.Dispose();
                    // Exact point equality: any movement within the delay cancels this opening.
                    if (_renderingSystem.GetMousePosition(_context) == _cursorPosition)
                    {
                        _openToolTipAction();
                    }
                }
            }, false);
        }
    }
}
