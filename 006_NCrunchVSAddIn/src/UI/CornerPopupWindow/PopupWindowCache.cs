using nCrunch.Core.Threading;

namespace nCrunch.VSAddIn.UI.CornerPopupWindow
{
    /// <summary>
    /// Holds the one corner popup window the workflow shows its layouts in, created on first use.
    /// </summary>
    public class PopupWindowCache : IPopupWindowCache
    {
        private CornerPopupWorkflow _workflow;
        private ICornerPopupWindow _window;

        public PopupWindowCache(CornerPopupWorkflow workflow)
        {
            _workflow = workflow;
        }

        public bool WindowIsVisible()
        {
            return _window != null && _window.IsVisible;
        }

        /// <summary>
        /// The workflow shows popups from the engine's event threads and hides them from a timer thread; the window is
        /// made, shown and hidden on the UI thread.
        /// </summary>
        public void ShowWindow(CornerPopupLayout layout)
        {
            QueuedActionHandler.QueueUIAction(() =>
            {
                if (_window == null)
                    _window = new CornerPopupWindow();

                layout.ApplyLayout(_window, _workflow);
                _window.ShowWindow(layout);
            });
        }

        public void HideWindows()
        {
            if (WindowIsVisible())
                QueuedActionHandler.QueueUIAction(() => _window.HideWindow());
        }

        public void SetWorkflow(CornerPopupWorkflow workflow)
        {
            _workflow = workflow;
        }
    }
}
