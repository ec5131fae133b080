/*
 * Steps down from a start value in coarse jumps until the caller's test passes, then shrinks the
 * step to settle on the highest passing value next to a failing one, returning -1 if the test
 * still fails at zero or below.
 */
using System;

namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects
{
    public class HoneIn
    {
        
        private readonly int m_iJumpSize;
        private readonly int m_iStartingValue;

        public HoneIn(int startingValue, int jumpSize = 10)
        {
            m_iStartingValue = startingValue;
            m_iJumpSize = jumpSize;
        }

        /// <summary>
        /// Counts passes of the search loop only, not the opening check or the closing one-step
        /// scan.
        /// </summary>
        public int Iterations { get; private set; }

        public int WithEvaluation(Func<int, bool> evaluationFunction)
        {
            if (evaluationFunction(m_iStartingValue))
                return m_iStartingValue;

            return WithEvaluation(m_iStartingValue, evaluationFunction, m_iJumpSize);
        }

        private int WithEvaluation(int iFromValue, Func<int, bool> fnEvaluate, int iJumpSize)
        {
            while (true)
            {
                Iterations++;
                var bResult = fnEvaluate(iFromValue);

                if (bResult)
                {
                    if (iJumpSize == 1)
                    {
                        // With the step at one, values are tried upward one at a time and the last
                        // one before the first failure is returned.
                        var lastMatching = iFromValue;
                        while (fnEvaluate(++iFromValue))
                            lastMatching = iFromValue;
                        return lastMatching;
                    }
                }

                if (bResult && iJumpSize > 1)
                {
                    // Example with start 50, jump 10, and a test passing up to 23: 50, 40 and 30
                    // fail; 20 passes; 25 fails; 20, 22 and 23 pass; 24 fails, so 23 is returned.
                    iJumpSize = Math.Max(iJumpSize/2, 1);
                    iFromValue += iJumpSize;
                }
                else if(!bResult && iFromValue<=0)
                {
                    return -1;
                }
                
                else
                {
                    // The step is cut to reach zero at most, so no probe goes below zero or, once
                    // a value passes, back above one already rejected.
                    iJumpSize = Math.Min(iJumpSize, iFromValue);
                    iFromValue -= iJumpSize;
                }
                

            }
        }
    }
}
