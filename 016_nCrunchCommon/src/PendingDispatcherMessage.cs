/*
 * Pairs a handler delegate with the event it should receive so that dispatch can happen later.
 * Dispatch calls the delegate late-bound with the event as its only argument, so the delegate must
 * accept one parameter compatible with the event.
 */
using System;

namespace nCrunch.Common.EventPiping {
   public class PendingDispatcherMessage {
      private readonly Delegate dispatchedDelegate;
      private readonly RoutedEvent routedEvent;

      public PendingDispatcherMessage(Delegate @delegate, RoutedEvent routedEvent) {
         this.routedEvent = routedEvent;
         dispatchedDelegate = @delegate;
      }

      public void Dispatch() {
         var parameters = new object[1];
         parameters[0] = routedEvent;
         // DynamicInvoke wraps an exception thrown by the handler in a TargetInvocationException.
         dispatchedDelegate.DynamicInvoke(parameters);
      }

      public RoutedEvent RoutedEvent {
         get { return routedEvent; }
      }

      public Delegate Delegate {
         get { return dispatchedDelegate; }
      }
   }
}
