/*
 * Enforces per-test time limits with a one-shot timer, leaving the lock, the enforcement action
 * and the way test code runs to subclasses. BeginEnforcement records the running test and arms the
 * timer, and EndEnforcement disarms it and clears the record. When the timer fires, the subclass
 * lock is taken, and PerformEnforcement runs only if the same test is still recorded.
 */
using System;
using System.Diagnostics;
using System.Threading;
using nCrunch.Common.Logging;

namespace nCrunch.TestExecution.TimeoutEnforcement
{
    public abstract class BaseTimeoutEnforcer : ITimeoutEnforcer
    {
        protected Timer _timer;
        protected ExecutingTest _currentlyExecutingTest;

        protected TestExecutionMonitor _monitor;

        public BaseTimeoutEnforcer(TestExecutionMonitor monitor)
        {
            _monitor = monitor;
        }

        public int TimeoutAdjustmentInMs { get; set; }

        public virtual void BeginEnforcement(ExecutingTest currentlyExecutingTest)
        {
            _currentlyExecutingTest = currentlyExecutingTest;
            // Any timer left from an earlier test is disposed first, so at most one timer is armed
            // at a time.
            stopTimer();
            if (currentlyExecutingTest.Timeout != null && ShouldEnforce(currentlyExecutingTest.Timeout))
            {
                int interval = currentlyExecutingTest.Timeout.Value;

                // Adds the adjustment only when the sum cannot overflow; example: 5000 ms with a
                // 1000 ms adjustment gives 6000, but a value near int.MaxValue is left as is.
                if (interval < int.MaxValue - TimeoutAdjustmentInMs)
                    interval += TimeoutAdjustmentInMs;

                Logger.LogLine("Enforcing timeout of " + interval + " with " + GetType().Name);
                // A period of Infinite makes the callback fire once; the test is passed as state
                // so the callback can tell a stale timer from the current one.
                _timer = new Timer(testTimedOut, currentlyExecutingTest, interval, System.Threading.Timeout.Infinite);
            }
        }

        protected virtual bool ShouldEnforce(ResolvedTimeout timeout)
        {
            // Skipped when the test framework enforces the timeout itself or when the value is
            // zero or negative.
            return !timeout.IsEnforcedByFramework && timeout.Value > 0;
        }

        public void EndEnforcement(ExecutingTest currentlyExecutingTest)
        {
            stopTimer();
            // The argument is not used; whichever test is current is cleared.
            _currentlyExecutingTest = null;
        }

        private void stopTimer()
        {
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }
        }

        private void testTimedOut(object boxedTest)
        {
            // Under a debugger the timeout is ignored, so stepping through a test does not trigger
            // enforcement.
            if (Debugger.IsAttached)
                return;

            var expiredTest = (ExecutingTest)boxedTest;
            using (var l = GetLock())
            {
                // If the timed-out test is still the one we're waiting on, kill it
                if (_currentlyExecutingTest != null && ReferenceEquals(expiredTest, _currentlyExecutingTest))
                    this.PerformEnforcement(expiredTest);
            }
        }

        public abstract void ExecuteWithPossibleEnforcement(Action codeToExecute);

        protected abstract ExecutionMonitorLock GetLock();

        protected abstract void PerformEnforcement(ExecutingTest test);
    }
}
