/*
 * Searches for the highest integer that passes a predicate assumed to hold up to some threshold.
 * WithEvaluation returns the start at once if it passes; otherwise findValue steps down by the
 * jump until a value passes, halves the jump and steps up after each pass, and ends with a
 * one-by-one upward scan. Iterations counts loop passes only.
 */
using System;

namespace nCrunch.VSAddIn.UI
{
    public class HoneIn
    {
        private readonly int _jumpSize;
        private readonly int _startingValue;

        public HoneIn(int startingValue, int jumpSize = 10)
        {
            _startingValue = startingValue;
            _jumpSize = jumpSize;
        }

        public int Iterations { get; private set; }

        public int WithEvaluation(Func<int, bool> evaluationFunction)
        {
            if(evaluationFunction(_startingValue))
                return _startingValue;

            return findValue(_startingValue, evaluationFunction, _jumpSize);
        }

        /// <summary>
        /// Example with start 100, jump 10 and x &lt;= 37: 100 down to 40 fail, 30 passes, then 35,
        /// 37 and 38 are tried with jumps 5, 2 and 1; 38 fails, 37 passes again and the final scan
        /// returns 37.
        /// </summary>
        private int findValue(int currentValue, Func<int, bool> evaluationFunction, int jumpSize)
        {
            while (true)
            {
                Iterations++;
                var result = evaluationFunction(currentValue);

                if (result && jumpSize == 1)
                {
                    // Found the last match, scan additional values
                    var lastPassingValue = currentValue;
                    while (evaluationFunction(++currentValue))
                        lastPassingValue = currentValue;
                    
                    return lastPassingValue;
                }

                if (result && jumpSize > 1)
                {
                    jumpSize = Math.Max(jumpSize / 2, 1);
                    currentValue += jumpSize;
                    continue;
                }

                // Gives up with -1 when a failing value is negative and adding the jump would
                // still land at or below zero, such as -10 with a jump of 10.
                if (!result && currentValue < 0 && currentValue + jumpSize <= 0)
                    return -1;

                currentValue -= jumpSize;
            }
        }
    }
}
