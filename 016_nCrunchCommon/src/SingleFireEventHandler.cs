/*
 * Subscribes on construction and, on the first delivery, unsubscribes before calling
 * handlerAction, so the subscription is removed even if the handler throws. The default
 * subscription thread is the core thread.
 */
using System;
using nCrunch.Common.EventPiping;

namespace nCrunch.Common {
   public class SingleFireEventHandler<TEventType> where TEventType : RoutedEvent {
      private readonly Action<TEventType> handlerAction;

      public SingleFireEventHandler(Action<TEventType> handlerAction, EventSubscriptionThread subscriptionThread = EventSubscriptionThread.CoreThread) {
         this.handlerAction = handlerAction;
         EventRouter.SubscribeTo<TEventType>(HandleEvent, subscriptionThread);
      }

      private void HandleEvent(TEventType e) {
         EventRouter.UnsubscribeFrom<TEventType>(HandleEvent);
         handlerAction(e);
      }
   }
}
