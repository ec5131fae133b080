/*
 * Finds the largest integer that a caller's predicate accepts, searching from a starting value
 * with a step. WithEvaluation returns the start if it is accepted. Otherwise IterateEvaluation
 * steps down on each rejection and, on each acceptance, halves the step and moves up, until the
 * step reaches 1. It then scans upward one value at a time.
 */
using System;

namespace nCrunch.VSAddIn.UI;

public class HoneIn
{
    private readonly int m_jumpSize;
    private readonly int m_startingValue;
    private         int m_thisIteration;

    public HoneIn(int startingValue, int jumpSize = 10)
    {
        m_startingValue = startingValue;
        m_jumpSize      = jumpSize;
    }

    public int Iterations => m_thisIteration;

    private void SetIterations(int i) { m_thisIteration = i; }

    public int WithEvaluation(Func<int, bool> evaluationFunction)
    {
        if (evaluationFunction(m_startingValue))
        {
            return m_startingValue;
        }

        return IterateEvaluation(m_startingValue, evaluationFunction, m_jumpSize);
    }

    private int IterateEvaluation(int thisValue, Func<int, bool> evaluation, int jumpSize)
    {
        while (true)
        {
            var i = Iterations;
            // The count is taken before evaluating, so it covers each loop pass but not the check
            // in WithEvaluation or the final upward scan.
            SetIterations(i + 1);

            var result = evaluation(thisValue);

            // Example: start 100, step 10, with a predicate accepting up to 73. 100, 90 and 80 are
            // rejected. 70 is accepted, so the step becomes 5 and 75 is tried, which is rejected.
            // From 70 again the step becomes 2, giving 72, then 1, giving 73. 74 then fails, so 73
            // is returned.
            if (result && jumpSize == 1)
            {
                var equalsLimit = thisValue;
                while (evaluation(++thisValue))
                {
                    equalsLimit = thisValue;
                }

                return equalsLimit;
            }

            if (result && jumpSize > 1)
            {
                jumpSize = Math.Max(jumpSize / 2, 1);
                thisValue += jumpSize;
            }
            else
            {
                // A rejected negative value whose step cannot bring it above zero ends the search
                // with -1. Rejecting 0 with step 1 leads here on the next pass, at -1.
                if (!result && thisValue < 0 && thisValue + jumpSize <= 0)
                {
                    return -1;
                }

                // Rejection moves down by the current step, halving it first until the move would
                // no longer pass below zero.
                while (thisValue - jumpSize < 0 && jumpSize > 1)
                {
                    jumpSize /= 2;
                }

                thisValue -= jumpSize;
            }
        }
    }
}
