/*
 * Pairs an ExceptionStackEntry with the ModelTest it belongs to. Equality and hashing both
 * delegate to the stack entry, so two instances with equal entries count as equal even when their
 * tests differ. Hash-based collections therefore treat them as the same item.
 */
using System;
using nCrunch.TestExecution;


namespace nCrunch.Client.Model.CodeCoverage
{
    [Serializable]
    public class ModelExceptionStackEntry : IComparable
    {
        private ExceptionStackEntry _stackEntry;
        private ModelTest _test;

        public ModelExceptionStackEntry(ExceptionStackEntry stackEntry, ModelTest test)
        {
            SetStackEntry(stackEntry);
            SetTest(test);
        }

        public ExceptionStackEntry StackEntry => _stackEntry;

        private void SetStackEntry(ExceptionStackEntry stackEntry)
        {
            _stackEntry = stackEntry;
        }

        public ModelTest Test => _test;

        private void SetTest(ModelTest test)
        {
            _test = test;
        }

        public int CompareTo(object obj)
        {
            return StackEntry.CompareTo(obj);
        }

        public override int GetHashCode()
        {
            return StackEntry.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // A null argument falls through to object.Equals, which yields false for null.
            if (obj == null)
                return base.Equals(obj);

            if (obj == this)
                return true;

            if (obj is ModelExceptionStackEntry == false)
                return false;

            return StackEntry.Equals(((ModelExceptionStackEntry)obj).StackEntry);
        }
    }
}
