/*
 * Extension methods that run an action on a WPF Dispatcher, either queued or blocking, and catch
 * every exception the action throws. Caught exceptions are logged through the error handler
 * instead of reaching the dispatcher or the caller.
 */
using System.Windows.Threading;
using nCrunch.Common;

namespace nCrunch.VSAddIn.WpfUI
{
    public static class DispatcherExtensions
    {
        /// <summary>
        /// Queues the action at Background priority and returns at once, so the action runs after
        /// higher-priority dispatcher work. An exception is logged and does not stop the
        /// dispatcher.
        /// </summary>
        public static void InvokeASync(this Dispatcher dispatcher, System.Action action)
        {
            dispatcher.BeginInvoke(new System.Action(
                                       () => {
                                                 try {
                                                         action();
                                                     }
                                                     catch (System.Exception ex) {
                                                         ServiceLocator.Get<IErrorHandler>().LogException(ex, exceptionSource: null);
                                                     }
                                             }
                                   ), DispatcherPriority.Background);
        }

        /// <summary>
        /// Blocks until the action has run on the dispatcher's thread. Because exceptions are
        /// logged and swallowed, the caller cannot tell whether the action failed.
        /// </summary>
        public static void InvokeSync(this Dispatcher dispatcher, System.Action action)
        {
            dispatcher.Invoke(new System.Action(
                                  () => {
                                            try {
                                                    action();
                                                }
                                                catch (System.Exception ex) {
                                                    ServiceLocator.Get<IErrorHandler>().LogException(ex, exceptionSource: null);
                                                }
                                        }
                              ));
        }
    }
}
