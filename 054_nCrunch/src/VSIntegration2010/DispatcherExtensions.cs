/*
 * Runs actions on a WPF dispatcher's thread, either queued or blocking. In both cases an exception
 * from the action is logged through the service locator's error logger instead of reaching the
 * caller or the dispatcher.
 */
using System;
using System.Windows.Threading;
using nCrunch.Common;

namespace nCrunch.VSIntegration2010
{
  public static class DispatcherExtensions
  {
    public static void InvokeASync(this Dispatcher dispatcher, Action action)
    {
      // BeginInvoke queues the wrapped action at Background priority and returns at once, so it
      // runs only after higher-priority dispatcher work.
      dispatcher.BeginInvoke(new Action(() =>
      {
         try
        {
          action();
        }
        catch (Exception ex1)
        {
          ServiceLocator.Get<IErrorLogger>().LogException(ex1);
        }
      }), DispatcherPriority.Background);
    }

    public static void InvokeSync(this Dispatcher dispatcher, Action action)
    {
      // Invoke blocks the calling thread until the action has run; because the exception is logged
      // and swallowed, the caller cannot tell whether the action failed.
      dispatcher.Invoke(new Action(() =>
      {
        try
        {
          action();
        }
        catch (Exception ex1)
        {
            ServiceLocator.Get<IErrorLogger>().LogException(ex1);
        }
      }), new object[0]);
    }
  }
}
