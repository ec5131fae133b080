/*
 * Sends Action delegates to be run by EngineActionHandler through the event router, either
 * blocking until the engine reports completion or fire-and-forget. It captures the delegate
 * target's public field values, tags each request with a new Id, and for blocking calls parks the
 * caller on a ManualResetEvent kept in a static Id-keyed map. The map is filled before publishing
 * and emptied after waiting, and the completion handler signals through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.EngineHosting
{
    public class EngineActionRequester
    {
        /// <summary>
        /// Last id handed out; Interlocked.Increment makes the first id 1 and keeps ids unique
        /// across threads.
        /// </summary>
        private static int _nextId;
        /// <summary>
        /// Wait handles of blocking requests still in flight, keyed by request id. Every access is
        /// under a lock on this dictionary because completions arrive on router threads.
        /// </summary>
        private static Dictionary<int, ManualResetEvent> _actionCompletedEventsById = new Dictionary<int, ManualResetEvent>();

        public EngineActionRequester()
        {
            // Each constructed requester adds its own subscription to completion events.
            EventRouter.SubscribeTo<EngineActionCompletedEvent> (engineActionCompleted);
        }

        private void engineActionCompleted(EngineActionCompletedEvent e) 
        {
            // The indexer throws if the id has no entry, so the handler relies on completions
            // arriving only for blocking requests.
            lock (_actionCompletedEventsById)
                _actionCompletedEventsById[e.Id].Set();
        }

        /// <summary>
        /// Blocks the calling thread until the engine has run the action and reported back.
        /// </summary>
        public static void ExecuteCodeWithinEngine(Action action)
        {
            queueCodeForExecution(action, true);
        }

        private static void queueCodeForExecution(Action action, bool waitForCompletion)
        {
            object[] parameters;

            // A non-null Target means the delegate has an instance to rebuild; its public instance
            // fields are copied in GetFields order, matching how EngineActionHandler assigns them
            // back.
            if (actionHoldsParametersWithGeneratedClass(action))
            {
                var actionParameterFields = action.Method.DeclaringType.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                parameters = new object[actionParameterFields.Length];

                for (int index = 0; index < actionParameterFields.Length; index++)
                    parameters[index] = actionParameterFields[index].GetValue(action.Target);
            }
            else
                parameters = new object[] { };

            var actionId = Interlocked.Increment(ref _nextId);

            // Parameter type names let the handler find the exact method; for an Action this array
            // is always empty.
            var executionRequestEvent = new EngineActionRequestedEvent(actionId, action.Method.DeclaringType.AssemblyQualifiedName, action.Method.Name, action.Method.GetParameters().Select(p => p.ParameterType.AssemblyQualifiedName).ToArray(), parameters, waitForCompletion);

            if (waitForCompletion)
            {
                var completionEvent = new ManualResetEvent(false);

                // The handle is stored before publishing, so a completion that comes back at once
                // still finds its entry.
                lock (_actionCompletedEventsById)
                    _actionCompletedEventsById[actionId] = completionEvent;

                EventRouter.Publish(executionRequestEvent);
                // Waits with no timeout; it returns only after the matching
                // EngineActionCompletedEvent sets the handle.
                completionEvent.WaitOne();

                // Removing the entry after the wait keeps the map limited to requests still in
                // flight.
                lock (_actionCompletedEventsById)
                    _actionCompletedEventsById.Remove(actionId);
            }
            else
                EventRouter.Publish(executionRequestEvent);
        }

        private static bool actionHoldsParametersWithGeneratedClass(Action action)
        {
            // The current implementation of anonymous methods clips data to a generated class that is passed as the action.Target
            // There may be other implementations out there that work differently (I'm thinking Mono for example) - so the detection
            // of whether we should pass parameters must be based on the target of the action being non-null

            return action.Target != null;
        }

        /// <summary>
        /// Publishes with waitForCompletion false, so no handle is registered and the handler sends
        /// no completion event back.
        /// </summary>
        public static void QueueCodeWithinEngine(Action action)
        {
            queueCodeForExecution(action, false);
        }
    }
}
