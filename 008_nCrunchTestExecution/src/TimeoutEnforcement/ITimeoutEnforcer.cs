/*
 * Contract for running code under possible timeout enforcement and for beginning and ending
 * enforcement around a given executing test.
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
