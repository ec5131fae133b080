/*
 * While started, a Windows Forms timer asks the host control to scroll every 100 ms, queueing each
 * Scroll call as a UI action.
 */
using System;
using nCrunch.Core.Threading;
using Timer = System.Windows.Forms.Timer;

namespace nCrunch.VSAddIn.UI.TextDisplayControl
{
	public class ScrollTimer
	{
	    private readonly IScrollableControl _hostControl;
		private readonly Timer _timer;

		public ScrollTimer(IScrollableControl hostControl)
		{
		    _hostControl = hostControl;
			_timer = new Timer();
			_timer.Tick += timerTick;
		}
    
		public void StartScrolling()
		{
			// Calling start again while running leaves the timer as it is.
			if (!_timer.Enabled)
			{
				_timer.Interval = 100;
				_timer.Start();
			}
		}

		public void StopScrolling()
		{
			if (_timer.Enabled)
                _timer.Stop();
		}

		private void timerTick(object sender, EventArgs e)
		{
			QueuedActionHandler.QueueUIAction(()=>_hostControl.Scroll(), true);
		}
	}
}
