namespace nCrunch.Core.Threading
{
    using System;

    using Common;
    using Common.EventPiping;

    /// <summary>
    /// Provides a mechanism for queueing an arbitrary action to run on either the UI or core threads of nCrunch.
    /// </summary>
    public class QueuedActionHandler
    {
        /// <summary>
        /// Indicates whether or not the system's UI is gone.
        /// </summary>
        public static volatile bool UIIsGone;

        /// <summary>
        /// Initializes a new instance of the <see cref="QueuedActionHandler"/> class.
        /// </summary>
        public QueuedActionHandler()
        {
            // The constructor wires queued actions to their threads; without an instance
            // subscribed, queued actions are published but never run.
            EventRouter.SubscribeTo<QueuedUIActionEvent>(e => e.Action(), EventSubscriptionThread.UIThread);
            EventRouter.SubscribeTo<QueuedCoreActionEvent>(e => e.Action(), EventSubscriptionThread.CoreThread);
        }

        /// <summary>
        /// Stops the execution of the current thread, switches to the UI thread, then executes the provided action.
        /// </summary>
        /// <param name="action">The action to execute once the thread has been switched.</param>
        public static void SwitchToUIThread(Action action)
        {
            if (UIIsGone)
            {
                // No need to switch execution when the UI is gone - just run the code on the caller's thread.
                action();
                return;
            }

            // Manual reset keeps the handle signalled, so a wait that starts after the action has
            // finished still returns.
            var waitHandle = new System.Threading.ManualResetEvent(false);
            QueueUIAction(() =>
            {
                try
                {
                    action();
                }
                finally
                {
                    waitHandle.Set();
                }
            });

            // The one-second wait is a poll rather than a deadline, so that a UI teardown during
            // the wait is noticed and the caller is not blocked forever.
            while (true)
            {
                if (waitHandle.WaitOne(1000, false))
                {
                    return;
                }

                // If the UI went away before the queued copy ran, the action runs here instead; a
                // queued copy that still runs later would make it run twice.
                if (UIIsGone)
                {
                    action();
                    return;
                }
            }
        }

        /// <summary>
        /// Stops the execution of the current thread, switches to the core thread, then executes the provided action.
        /// </summary>
        /// <param name="action">The action to execute once the thread has been switched.</param>
        public static void SwitchToCoreThreadFromNonUIThread(Action action)
        {
            // Unlike the UI variant, this waits with no timeout and no fallback, so calling it
            // from the core thread itself would block forever.
            var waitHandle = new System.Threading.ManualResetEvent(false);
            QueueCoreAction(() =>
            {
                try
                {
                    action();
                }
                finally
                {
                    waitHandle.Set();
                }
            });

            waitHandle.WaitOne();
        }

        /// <summary>
        /// Queues an action for execution on the UI thread.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        /// <param name="silentAction">true if the action should not trigger
        /// logging in the file event log; otherwise false</param>
        public static void QueueUIAction(Action action, bool silentAction = false)
        {
            EventRouter.Publish(new QueuedUIActionEvent(action, silentAction));
        }

        /// <summary>
        /// Queues an action for execution on the core thread.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        /// <param name="silentAction">if set to <c>true</c> [silent action].</param>
        /// <param name="isLowPriority">if set to <c>true</c> [is low priority].</param>
        public static void QueueCoreAction(Action action, bool silentAction = false, bool isLowPriority = false)
        {
            EventRouter.Publish(new QueuedCoreActionEvent(action, silentAction, isLowPriority));
        }

        /// <summary>
        /// Queues an action onto the core thread, via the UI thread.
        /// </summary>
        /// <param name="action">The action.</param>
        public static void QueueCoreActionViaUI(Action action)
        {
            QueueUIAction(() => QueueCoreAction(action));
        }

        /// <summary>
        /// Queues an action on the UI thread if the specified condition returns true, and requeues the check if the condition returns false.
        /// </summary>
        /// <param name="action">The action.</param>
        /// <param name="condition">The condition.</param>
        /// <param name="delay">The delay.</param>
        public static void QueueUIActionWhenConditionPasses(Action action, Func<bool> condition, int delay = 500)
        {
            // The polling runs on a pool thread so the caller returns at once, while each check of
            // the condition still runs on the UI thread.
            System.Threading.ThreadPool.QueueUserWorkItem(x =>
            {
                bool exitFlag = false;
                var waitHandle = new System.Threading.AutoResetEvent(false);
                // exitFlag is written on the UI thread and read here only after waitHandle is
                // signalled, so each pass sees the result of the check it just queued.
                while (!exitFlag)
                {
                    // The delay comes before the first check, so even a condition that is already
                    // true waits at least one delay.
                    System.Threading.Thread.Sleep(delay);
                    QueueUIAction(() =>
                    {
                        if (condition())
                        {
                            action();
                            exitFlag = true;
                        }

                        waitHandle.Set();
                    });

                    // Only one check is ever queued at a time, because the loop waits for it
                    // before sleeping again.
                    waitHandle.WaitOne();
                }
            });
        }

        private class QueuedUIActionEvent : RoutedEvent
        {
            private readonly bool _silentAction;

            public QueuedUIActionEvent(Action action, bool silentAction)
            {
                _silentAction = silentAction;
                Action = action;
            }

            // MARK: - Properties

            public Action Action { get; private set; }

            /// <summary>
            /// Silent actions turn off dispatch logging for themselves only.
            /// </summary>
            public override bool LogDispatchMessages => !_silentAction;

            // MARK: - Methods

            protected override string GetEventSummary()
            {
                // A static method or lambda has no target, so it is summarised as "(null)".
                if (Action.Target != null)
                {
                    return Action.Target.GetType() + "." + ExecutionPlatform.GetMethod(Action).Name;
                }

                return "(null)";
            }
        }

        /// <summary>
        /// Deriving from the UI event reuses the action and the silent flag, while the distinct
        /// type lets the router deliver it on the core thread instead.
        /// </summary>
        private class QueuedCoreActionEvent : QueuedUIActionEvent
        {
            public QueuedCoreActionEvent(Action action, bool silentAction, bool isLowPriority)
                : base(action, silentAction)
            {
                // IsLowPriority is not declared in this file, so it comes from RoutedEvent.
                IsLowPriority = isLowPriority;
            }

            // MARK: - Methods

            protected override string GetEventSummary()
            {
                if (Action.Target != null)
                {
                    return Action.Target.GetType() + "." + ExecutionPlatform.GetMethod(Action).Name;
                }

                return "(null)";
            }
        }
    }
}
