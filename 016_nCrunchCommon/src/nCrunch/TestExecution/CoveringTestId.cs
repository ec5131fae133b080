/*
 * Pairs a test name with an execution time, while equality, hashing and ordering use only the
 * name, so two entries for one test with different times count as equal.
 */
using System;
using nCrunch.Common;

namespace nCrunch.TestExecution
{
    public class CoveringTestId : IComparable
    {
        public TestName TestName;
        /// <summary>
        /// Shown by ToString but ignored by Equals, GetHashCode and CompareTo.
        /// </summary>
        public uint ExecutionTime;

        public CoveringTestId(TestName testName, uint executionTime)
        {
            ExecutionTime = executionTime;
            TestName = testName;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            // Exact type match, so subclass instances never compare equal.
            if (obj.GetType() != typeof (CoveringTestId)) return false;
            CoveringTestId other = (CoveringTestId) obj;
            return Equals(other.TestName, TestName);
        }

        public override int GetHashCode()
        {
            return TestName != null ? TestName.GetHashCode() : 0;
        }

        public int CompareTo(object obj)
        {
            // A null argument sorts as equal to this instance.
            if(ReferenceEquals(null, obj)) return 0;
            if (obj.GetType() != typeof (CoveringTestId))
                return 1;

            return TestName.CompareTo(((CoveringTestId) obj).TestName);
        }

        public override string ToString()
        {
            return TestName + " [" + ExecutionTime;
        }
    }
}
