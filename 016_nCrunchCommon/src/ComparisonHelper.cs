/*
 * Orders values with nulls first: two nulls compare equal, a null first argument returns -1, and
 * otherwise first.CompareTo decides.
 */
using System;

namespace nCrunch.Common
{
    public static class ComparisonHelper
    {
        public static int Compare(IComparable first, IComparable second)
        {
            if (first == null && second == null)
                return 0;

            if (first == null)
                return -1;

            return first.CompareTo(second);
        }
    }
}
