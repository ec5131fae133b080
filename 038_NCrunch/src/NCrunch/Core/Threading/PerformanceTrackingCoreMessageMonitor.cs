/*
 * Measures how much time is spent dispatching core messages, grouped by handler type, handler
 * method and event type. BeforeDispatch records a start tick, and AfterDispatch adds the elapsed
 * milliseconds to that target's running total in a dictionary guarded by a lock. GetReport lists
 * the totals from largest to smallest. Only one start value is stored, so each BeforeDispatch must
 * be matched by its AfterDispatch before another dispatch begins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Threading;
using System.Reflection;

namespace NCrunch.Core.Threading
{
    public class PerformanceTrackingCoreMessageMonitor : ICoreMessageHandlingMonitor
    {
        private IDictionary<DispatchTarget, ulong> _timeSpentByDispatchTarget = new Dictionary<DispatchTarget, ulong>();

        [DllImport("kernel32.dll", ExactSpelling = true)]
        private static extern UInt32 GetTickCount();

        private uint _start;

        public void AfterDispatch(PendingDispatcherMessage message)
        {
            // Unsigned subtraction stays correct across one GetTickCount wraparound. For example,
            // start 4294967290 and now 5 give 11 ms.
            var ticks = GetTickCount() - _start;
            var target = new DispatchTarget(message);
            lock (_timeSpentByDispatchTarget)
            {
                if (_timeSpentByDispatchTarget.TryGetValue(target, out var currentMillisecondsSpent))
                {
                    // Totals are ulong, so adding many uint intervals cannot overflow in practice.
                    _timeSpentByDispatchTarget[target] = (currentMillisecondsSpent + ticks);
                    return;
                }
                _timeSpentByDispatchTarget[target] = ticks;
            }
        }

        public void BeforeDispatch(PendingDispatcherMessage message)
        {
            _start = GetTickCount();
        }

        public string GetReport()
        {
            StringBuilder report = new StringBuilder();
            lock (_timeSpentByDispatchTarget)
                foreach (var entry in _timeSpentByDispatchTarget.OrderByDescending(k => k.Value))
                    report.AppendLine(entry.Value + "            " + entry.Key);
            return report.ToString();
        }

        /// <summary>
        /// The key counts handlers with the same declaring type, method and event type as one
        /// target, whichever message instance was dispatched.
        /// </summary>
        private class DispatchTarget
        {
            private readonly PendingDispatcherMessage _message;
            private Type _targetType;
            private readonly MethodInfo _targetMethod;
            private readonly Type _eventType;
            private readonly int _hashCode;

            public DispatchTarget(PendingDispatcherMessage message)
            {
                _message = message;
                _targetType = message.Delegate.Method.DeclaringType;
                _targetMethod = message.Delegate.Method;
                _eventType = message.RoutedEvent.GetType();

                // The hash is computed once from the same three values that Equals compares, so
                // equal targets always get equal hashes.
                _hashCode = _targetType.GetHashCode() ^ _targetMethod.GetHashCode() ^ _eventType.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                var otherTarget = (DispatchTarget) obj;
                return otherTarget._targetType == _targetType && otherTarget._targetMethod == _targetMethod &&
                       otherTarget._eventType == _eventType;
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
    }
}
