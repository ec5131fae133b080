/*
 * Pairs a model test with its execution time for covered code. Equality and hash code use only the
 * test and ignore the time, so a set keeps one entry per test. Ordering is by test name.
 */
using System;

namespace nCrunch.Client.Model.CodeCoverage
{
    public class CoveringTest : IComparable
    {
        public readonly ModelTest Test;
        public uint ExecutionTime;

        public CoveringTest(ModelTest test, uint executionTime)
        {
            ExecutionTime = executionTime;
            Test = test;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (obj.GetType() != typeof (CoveringTest))
                return false;

            return Equals(((CoveringTest) obj).Test, Test);
        }

        public override int GetHashCode()
        {
            if (Test == null)
                return 0;

            return Test.GetHashCode();
        }

        public int CompareTo(object obj)
        {
            // A null argument compares as equal, and any other type sorts this instance after it.
            if (obj == null)
                return 0;

            if (obj.GetType() != typeof(CoveringTest))
                return 1;

            return Test.TestName.CompareTo(((CoveringTest) obj).Test.TestName);
        }

        public override string ToString()
        {
            return Test + ":" + ExecutionTime;
        }
    }
}
