/*
 * Holds at most one RiderCornerPopupWindow at a time and replays clicks that come back from Rider
 * on the matching link label. ShowWindow builds a new window, lets the layout fill it using the
 * workflow last given to SetWorkflow, then publishes it. HideWindows publishes a hide event and
 * drops the reference, so WindowIsVisible only reports whether a window is currently held.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Common.EventPiping;
using nCrunch.RiderIntegration.Events.RiderCornerPopup;
using nCrunch.VSAddIn.UI.CornerPopupWindow;

namespace nCrunch.RiderIntegration.CornerPopupWindow
{
    public class RiderPopupWindowCache : IPopupWindowCache
    {
        private CornerPopupWorkflow _cornerPopupWorkflow;
        
        private RiderCornerPopupWindow _window;

        public RiderPopupWindowCache()
        {
            // Runs for every callback event; with no window held both lookups are null and nothing
            // happens.
            EventRouter.SubscribeTo<RiderCornerPopupCallBackEvent>(e =>
            {
                var labelWrapper = _window?.Labels.FirstOrDefault(l => l.GlobalIdentifier == e.GlobalIdentifier);

                // The Guid cast holds because every entry in Controls was given a Guid Tag when it
                // was added.
                var control = _window?.Controls.FirstOrDefault(l => (Guid)l.Tag == e.GlobalIdentifier);

                if (labelWrapper != null && control != null && labelWrapper.IsLink)
                {
                    if (control is LinkLabel linkLabel)
                    {
                        linkLabel.PerformClick();
                    }
                }
            });
        }

        public bool WindowIsVisible()
        {
            return _window != null;
        }

        public void ShowWindow(CornerPopupLayout layout)
        {
            _window = new RiderCornerPopupWindow();

            // Passes the workflow stored by the last SetWorkflow call, or null if it was never
            // called.
            layout.ApplyLayout(_window, _cornerPopupWorkflow);

            _window.ShowWindow(layout);
        }

        public void HideWindows()
        {
            _window?.HideWindow();
            // Clearing the reference makes later callbacks and WindowIsVisible ignore the old
            // window.
            _window = null;
        }

        public void SetWorkflow(CornerPopupWorkflow workflow)
        {
            _cornerPopupWorkflow = workflow;
        }
    }
}
