/*
 * Ignored-test selector that matches every test. All instances are equal, share one hash code and
 * compare as 0 with each other. It serializes to an empty element named after its class, which
 * deserializeTestSelector maps back to it.
 */
using System;
using System.Xml.Linq;
using nCrunch.Common;

namespace nCrunch.Core.Configuration.IgnoredTestSelectors
{
    public class AllTestsSelector : ITestSelector, IComparable
    {
        protected bool Equals(AllTestsSelector other)
        {
            return true;
        }

        public override int GetHashCode()
        {
            return GetType().GetHashCode();
        }

        public static bool operator ==(AllTestsSelector left, AllTestsSelector right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(AllTestsSelector left, AllTestsSelector right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// Any object that is not an AllTestsSelector, null included, sorts as -1.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (!(obj is AllTestsSelector))
                return -1;

            return 0;
        }

        public bool IsMatch(TestName testName)
        {
            return true;
        }

        public XElement SerializeToXml()
        {
            return new XElement(GetType().Name);
        }

        public static ITestSelector DeserializeFromXml(XElement element)
        {
            return new AllTestsSelector();
        }

        public override bool Equals(object obj)
        {
            return obj is AllTestsSelector;
        }
    }
}
