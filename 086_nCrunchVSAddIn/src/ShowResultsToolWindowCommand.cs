/*
 * Shows the results tool window, then queues Callbacks.Instance.lo as a core action. A single
 * delegate is created on first use and kept in a static field for reuse.
 */
using System;
using nCrunch.Common;
using nCrunch.Core.Threading;
using nCrunch.VSAddIn;

internal sealed partial class ShowResultsToolWindowCommand
{
	public void Execute()
	{
		ServiceLocator.Get<IVsPackageServiceProvider>().CreateResultsToolWindow().Show();
		Action action = Callbacks.CachedAction;
		if (action == null)
		{
			action = new Action(Callbacks.Instance.lo);
			Callbacks.CachedAction = action;
		}
		QueuedActionHandler.QueueCoreAction(action, false, false);
	}

	[Serializable]
	private sealed partial class Callbacks
	{
		public static Action CachedAction;

		public static readonly Callbacks Instance = new Callbacks();
	}
}
