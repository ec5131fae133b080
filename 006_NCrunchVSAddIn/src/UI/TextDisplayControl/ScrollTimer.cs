/*
 * While started, a WinForms timer ticks every 100 milliseconds and each tick queues a Scroll call
 * on the host control through the UI action queue. Starting an already running timer, or stopping
 * a stopped one, does nothing.
 */
using nCrunch.Core.Threading;
using System;
using System.Windows.Forms;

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
			QueuedActionHandler.QueueUIAction(() => _hostControl.Scroll(), true);
		}
	}
}
