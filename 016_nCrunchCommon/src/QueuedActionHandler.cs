/*
 * Marshals actions to the UI or core thread by publishing them as routed events, which the router
 * delivers to subscribed handlers that run the action. Creating an instance subscribes the two
 * static handlers; the queuing methods are static and only publish. The Switch methods block the
 * caller until the queued action finishes, and UIIsGone lets UI switches fall back to the calling
 * thread.
 */
using System;
using System.Threading;
using nCrunch.Common.EventPiping;

namespace nCrunch.Common {
   public class QueuedActionHandler {
      /// <summary>
      /// Volatile so waiting threads see the change without locking; once it is set, UI switches
      /// run inline.
      /// </summary>
      public static volatile bool UIIsGone;

      /// <summary>
      /// Cached so every constructor call subscribes the same delegate instance.
      /// </summary>
      private static Action<OnUIThreadEvent> UIActionHandlerDelegate;
      private static Action<OnCoreThreadEvent> coreActionHandlerDelegate;

      public QueuedActionHandler() {
         if (UIActionHandlerDelegate == null)
            UIActionHandlerDelegate = HandleUIAction;

         EventRouter.SubscribeTo(UIActionHandlerDelegate, EventSubscriptionThread.UIThread);


         if (coreActionHandlerDelegate == null)
            coreActionHandlerDelegate = HandleCoreAction;

         EventRouter.SubscribeTo(coreActionHandlerDelegate, EventSubscriptionThread.CoreThread);
      }

      /// <summary>
      /// Blocks until the action has run on the UI thread. It waits in one-second slices so that a
      /// UI shutdown during the wait is noticed, after which the action runs on the calling thread.
      /// </summary>
      public static void SwitchToUIThread(Action action) {
         if (UIIsGone) {
            action();
            return;
         }

         var switchCompletedEvent = new ManualResetEvent(false);

         QueueUIAction(delegate {
            try {
               action();
            } finally {
               switchCompletedEvent.Set();
            }
         });

         do {
            if (switchCompletedEvent.WaitOne(1000))
               return;

         } while (!UIIsGone);

         action();
      }

      /// <summary>
      /// Waits with no timeout; the finally sets the event even when the action throws, so a
      /// failing action does not leave the caller blocked.
      /// </summary>
      public static void SwitchToCoreThreadFromNonUIThread(Action action) {
         var switchCompletedEvent = new ManualResetEvent(false);

         QueueCoreAction(delegate {
            try {
               action();
            } finally {
               switchCompletedEvent.Set();
            }
         });

         switchCompletedEvent.WaitOne();
      }

      /// <summary>
      /// silentAction turns off LogDispatchMessages for the published event.
      /// </summary>
      public static void QueueUIAction(Action action, bool silentAction = false) {
         EventRouter.Publish(new OnUIThreadEvent(action, silentAction));
      }

      public static void QueueCoreAction(Action action, bool silentAction = false) {
         EventRouter.Publish(new OnCoreThreadEvent(action, silentAction));
      }

      /// <summary>
      /// Polls on a pool thread. Each round evaluates condition on the UI thread through
      /// SwitchToUIThread, and when it is true runs action on the pool thread, not the UI thread. A
      /// false result starts the next round at once.
      /// </summary>
      public static void QueueUIActionWhenConditionPasses(Action action, Func<bool> condition) {
         ThreadPool.QueueUserWorkItem(delegate {
            while (true) {
               // A fresh event is created each round and disposed when the round ends.
               using(var condtionFulfilled = new AutoResetEvent(false)) {
                  var conditionResult = false;

                  SwitchToUIThread(delegate {
                     if (condition()) {
                        conditionResult = true;
                     }
                     condtionFulfilled.Set();
                  });

                  condtionFulfilled.WaitOne();

                  if (conditionResult) {
                     action();
                     break;
                  }
               }
            }
         });
      }

      private static void HandleUIAction(OnUIThreadEvent e) {
         e.Action();
      }

      private static void HandleCoreAction(OnCoreThreadEvent e) {
         e.Action();
      }

      #region Nested type: OnCoreThreadEvent

      /// <summary>
      /// Reuses the base class's action storage and silence flag; the separate type lets
      /// core-thread events be subscribed apart from UI-thread ones.
      /// </summary>
      private sealed class OnCoreThreadEvent : OnUIThreadEvent {
         public OnCoreThreadEvent(Action action, bool isSilentAction) : base(action, isSilentAction) {
         }

         protected override string GetEventSummary() {
            if (Action.Target != null)
               return Action.Target.GetType() + "." + Action.Method.Name;

            return "Anonymous delegate";
         }
      }

      #endregion

      #region Nested type: OnUIThreadEvent

      private class OnUIThreadEvent : RoutedEvent {
         private readonly bool isSilentAction;
         private Action theAction;

         public OnUIThreadEvent(Action action, bool isSilentAction) {
            this.isSilentAction = isSilentAction;
            Action = action;
         }

         public Action Action {
            get { return theAction; }
            private set { theAction = value; }
         }

         public override bool LogDispatchMessages {
            get { return !isSilentAction; }
         }

         /// <summary>
         /// Target is null for delegates to static methods; otherwise the summary names the
         /// target's type and the method.
         /// </summary>
         protected override string GetEventSummary() {
            if (Action.Target != null)
               return Action.Target.GetType() + "." + Action.Method.Name;

            return "Anonymous delegate";
         }
      }

      #endregion
   }
}
