/*
 * One method queues an action at Background priority and returns at once. The other runs the
 * action on the dispatcher thread and blocks until it finishes.
 */
using System;
using System.Windows.Threading;

namespace nCrunch.VSAddIn.WpfUI
{
	public static class DispatcherExtensions
	{
		public static void InvokeASync(this Dispatcher dispatcher, Action action)
	  {
	    dispatcher.BeginInvoke(new Action(() => action()), DispatcherPriority.Background);
	  }

		public static void InvokeSync(this Dispatcher dispatcher, Action action)
		{
			dispatcher.Invoke(new Action(() => action()));
		}
	}
}
