/*
 * Measures how long dispatched messages take and totals the ticks for each combination of handler
 * type, handler method and event type. BeforeDispatch records a start tick and AfterDispatch adds
 * the elapsed ticks to that combination's total. The start is one shared field, so each
 * AfterDispatch measures from the latest BeforeDispatch. GetReport lists the totals largest first,
 * one per line.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Core.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace NCrunch.Core.Threading
{
    public class PerformanceTrackingCoreMessageMonitor : ICoreMessageHandlingMonitor
    {
        /// <summary>
        /// Dictionary key for a handler: equality uses only the handler type, method and event
        /// type, so different messages to the same handler share one total.
        /// </summary>
        private class DispatchTarget
        {
            private PendingDispatcherMessage _message;
            private Type _targetType;
            private MethodInfo _targetMethod;
            private Type _eventType;
            private int _hashCode;

            public DispatchTarget(PendingDispatcherMessage message)
            {
                _message = message;
                _targetType = message.Delegate.Method.DeclaringType;
                _targetMethod = message.Delegate.Method;
                _eventType = message.RoutedEvent.GetType();
                // The hash is computed once, as the XOR of the three parts' hashes.
                _hashCode = _targetType.GetHashCode() ^ _targetMethod.GetHashCode() ^ _eventType.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                // Only other DispatchTarget keys are compared; any other type would fail the cast.
                var other = (DispatchTarget)obj;
                return other._targetType == _targetType && other._targetMethod == _targetMethod && other._eventType == _eventType;
            }

            public override int GetHashCode()
            {
                return _hashCode;
            }

            public override string ToString()
            {
                return _eventType?.ToString() + " : " + _targetType.FullName + "." + _targetMethod.Name;
            }
        }

        private IDictionary<DispatchTarget, ulong> _timeSpentByDispatchTarget = new Dictionary<DispatchTarget, ulong>();

        // Mono on Unix has no kernel32; the managed tick count is the same counter.
        private static uint GetTickCount() => (uint)Environment.TickCount;

        private uint _start;

        public void AfterDispatch(PendingDispatcherMessage message)
        {
            // Unsigned subtraction stays correct when the tick count wraps: a start of 4294967290
            // and a current tick of 10 give 16.
            var totalTime = GetTickCount() - _start;
            var dispatchTarget = new DispatchTarget(message);
            lock (_timeSpentByDispatchTarget)
            {
                // The first timing for a key creates its entry; later ones add to it.
                if (_timeSpentByDispatchTarget.TryGetValue(dispatchTarget, out var spentPreviously))
                    _timeSpentByDispatchTarget[dispatchTarget] = spentPreviously + totalTime;
                else _timeSpentByDispatchTarget[dispatchTarget] = totalTime;
            }
        }

        public void BeforeDispatch(PendingDispatcherMessage message)
        {
            _start = GetTickCount();
        }

        public string GetReport()
        {
            var strBuilder = new StringBuilder();

            lock (_timeSpentByDispatchTarget)
            {
                // Each line is the total followed by the key's text, separated by spaces.
                foreach (var item in _timeSpentByDispatchTarget.OrderByDescending(k => k.Value))
                    strBuilder.AppendLine(item.Value + "            " + item.Key);
            }

            return strBuilder.ToString();
        }
    }
}
