/*
 * Declares an enforcer that runs code with timeout enforcement possibly applied, and that marks
 * where enforcement begins and ends for the currently executing test.
 */
using System;

namespace nCrunch.TestExecution.TimeoutEnforcement
{
    public interface ITimeoutEnforcer
    {
        void ExecuteWithPossibleEnforcement(Action codeToExecute);
        void BeginEnforcement(ExecutingTest currentlyExecutingTest);
        void EndEnforcement(ExecutingTest currentlyExecutingTest);
    }
}
