/*
 * Delivers routed events to subscriber delegates on the thread that calls HookMessageQueue, by
 * posting them through a hidden control's message queue. Events dispatched before that call are
 * held in a list and posted, in the order they arrived, once the control exists. Each delegate
 * runs inside an error handler, so an exception is logged instead of escaping the message loop.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace nCrunch.Client
{
    public class UIMessageDispatcher : IUIMessageDispatcher
    {
        private IList<HeldEvent> _heldEvents = new List<HeldEvent>();

        /// <summary>
        /// Must be called on the thread whose message loop should run the handlers, because
        /// BeginInvoke targets the thread that created the control's handle.
        /// </summary>
        public void HookMessageQueue()
        {
            lock (_heldEvents)
            {
                var control = new Control();
                control.CreateControl();       // Causes the window handle to be created
                _control = control;

                dispatchHeldEvents();
            }
        }

        private void dispatchHeldEvents()
        {
            foreach (var heldEvent in _heldEvents)
                DispatchMessage(heldEvent.TargetDelegate, heldEvent.RoutedEvent);
            
            _heldEvents.Clear();
        }

        private volatile Control _control;

        public void DispatchMessage(Delegate d, RoutedEvent routedEvent)
        {
            var shouldDispatchImmediately = true;

            // The unlocked read is cheap once the control exists. Checking again under the lock
            // stops an event from being held after HookMessageQueue has already emptied the list.
            if (_control == null)
            {
                lock(_heldEvents)
                {
                    if (_control == null)
                    {
                        _heldEvents.Add(new HeldEvent(d, routedEvent));
                        shouldDispatchImmediately = false;
                    }
                }
            }

            if (shouldDispatchImmediately)
                _control.BeginInvoke(new ErrorHandlingInvocation(invokeWithErrorHandling), new object[] { d, routedEvent });
        }

        private delegate void ErrorHandlingInvocation(Delegate d, Object parameter);

        private static void invokeWithErrorHandling(Delegate d, Object parameter)
        {
            try
            {
                var routedEvent = (RoutedEvent)parameter;
                if (routedEvent.LogDispatchMessages)
                    Logger.LogLine("Event {0} is being processed on UI thread with subscriber: {1}.{2}", parameter, d.Method.DeclaringType.Name, d.Method.Name);
                using (new PerformanceCriticalSection("UI Event: " + parameter, 100))
                    d.DynamicInvoke(parameter);
            }
            catch (Exception ex)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(ex);
            }
        }

        private class HeldEvent
        {
            public HeldEvent(Delegate targetDelegate, RoutedEvent routedEvent)
            {
                TargetDelegate = targetDelegate;
                RoutedEvent = routedEvent;
            }

            public Delegate TargetDelegate { get; private set; }
            public RoutedEvent RoutedEvent { get; private set; }
        }
    }
}
