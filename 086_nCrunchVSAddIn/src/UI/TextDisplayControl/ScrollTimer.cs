/*
 * Scrolls the host control once per 100 ms tick between StartScrolling and StopScrolling; repeated
 * start or stop calls do nothing more, because each first checks whether the timer is running.
 */
using System;
using System.Windows.Forms;
using nCrunch.Core.Threading;

namespace nCrunch.VSAddIn.UI.TextDisplayControl
{
    public class ScrollTimer
    {
        private readonly IScrollableControl m_hostControl;
        private readonly Timer m_timer;

        public ScrollTimer(IScrollableControl hostControl)
        {
            m_hostControl = hostControl;
            m_timer = new System.Windows.Forms.Timer();
            m_timer.Tick += TimerAction;
        }

        public void StartScrolling()
        {
            if (!m_timer.Enabled)
            {
                m_timer.Interval = 100;
                m_timer.Start();
            }
        }

        public void StopScrolling()
        {
            if (m_timer.Enabled)
                m_timer.Stop();
        }

        private void TimerAction(object _, EventArgs __)
        {
            // Each tick passes the scroll to QueuedActionHandler as a queued UI action rather than
            // calling the host control directly.
            QueuedActionHandler.QueueUIAction(new Action(TimerAction), true);
        }

        private void TimerAction()
        {
            m_hostControl.Scroll();
        }
    }
}
