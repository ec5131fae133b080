/*
 * Runs an action on a dispatcher's thread, either queued at background priority or blocking until
 * it finishes. Any exception from the action is logged through the located IErrorHandler instead
 * of reaching the dispatcher or the caller.
 */
using System;
using System.Windows.Threading;
using nCrunch.Common;

namespace nCrunch.VSAddIn.WpfUI
{
    public static class DispatcherExtensions
    {
        public static void InvokeASync(this Dispatcher dispatcher, Action action)
        {
            dispatcher.BeginInvoke((Action)(() =>
            {
                try
                {
                    action();
                }
                catch (Exception exception)
                {
                    ServiceLocator.Get<IErrorHandler>().LogException(exception);
                }
            }), DispatcherPriority.Background);
        }

        public static void InvokeSync(this Dispatcher dispatcher, Action action)
        {
            // Invoke blocks the caller until the action has run, but because the exception is
            // caught inside, the caller never sees it.
            dispatcher.Invoke((Action)(() =>
            {
                try
                {
                    action();
                }
                catch (Exception exception)
                {
                    ServiceLocator.Get<IErrorHandler>().LogException(exception);
                }
            }));
        }
    }
}
