/*
 * Lets callers build a status bar item on the status bar's thread.
 */
using System;
using System.Windows.Controls;

namespace nCrunch.WpfUI
{
	public interface IVsStatusBar
	{
		void AddStatusBarItem(Func<DockPanel, StatusBarItem> getItemUsingStatusBarThread);
	}
}
