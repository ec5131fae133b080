/*
 * Scrolls a host control repeatedly while active, using a Windows Forms timer that ticks every 100
 * ms. StartScrolling and StopScrolling check Enabled first, so repeated calls have no effect.
 */
namespace NCrunch.VSAddIn.UI.TextDisplayControl
{
    using System;
    using System.Windows.Forms;
    using nCrunch.Common;

    public class ScrollTimer
    {
        private IScrollableControl hostControl;
        private Timer timer;

        public ScrollTimer(IScrollableControl hostControl)
        {
            this.hostControl = hostControl;

            timer = new Timer();
            timer.Tick += onTick;
        }

        public void StartScrolling()
        {
            if (!timer.Enabled)
            {
                timer.Interval = 100;
                timer.Start();
            }
        }

        public void StopScrolling()
        {
            if (timer.Enabled)
            {
                timer.Stop();
            }
        }

        private void onTick(object sender, EventArgs e)
        {
            // Each tick hands the parameterless onTick overload to QueuedActionHandler instead of
            // scrolling directly.
            QueuedActionHandler.QueueUIAction(onTick, true);
        }

        private void onTick()
        {
            hostControl.Scroll();
        }
    }
}
