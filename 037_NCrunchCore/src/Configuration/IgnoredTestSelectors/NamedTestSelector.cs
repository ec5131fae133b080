/*
 * Each selector is a value of three strings. It can be ordered, compared for equality and written
 * to or read from XML, so a list of ignored tests can be stored and deduplicated.
 */
using System;
using System.Xml.Linq;
using nCrunch.Common;

namespace nCrunch.Core.Configuration.IgnoredTestSelectors
{
    /// <summary>
    /// Matches one test by its full name, distributed capability and duplicated dimension; a null
    /// capability or dimension matches only tests that have none.
    /// </summary>
    public class NamedTestSelector : ITestSelector, IComparable
    {
        public string TestName { get; set; }
        public string Capability { get; set; }
        public string DuplicatedDimension { get; set; }

        public bool IsMatch(TestName testName)
        {
            // String == is ordinal and case-sensitive, and null only equals null.
            return testName.FullTestName == TestName && testName.DistributedCapability == Capability && testName.DuplicatedDimension == DuplicatedDimension;
        }

        public int CompareTo(object obj)
        {
            // Any other kind of object makes this selector sort first.
            if (!(obj is NamedTestSelector))
                return -1;

            var o = (NamedTestSelector)obj;

            int result;

            // Each assignment inside the condition lets a later part be compared only when the
            // earlier parts are equal. The other selector's values are passed first, so
            // a.CompareTo(b) is ComparisonHelper.Compare(b, a) part by part.
            if ((result = ComparisonHelper.Compare(o.TestName, TestName)) == 0 && (result = ComparisonHelper.Compare(o.Capability, Capability)) == 0)
                result = ComparisonHelper.Compare(o.DuplicatedDimension, DuplicatedDimension);

            return result;
        }

        public static ITestSelector DeserializeFromXml(XElement element)
        {
            // A missing child element leaves that part null.
            return new NamedTestSelector
            {
                TestName = element.Element("TestName")?.Value,
                Capability = element.Element("Capability")?.Value,
                DuplicatedDimension = element.Element("DuplicatedDimension")?.Value
            };
        }

        /// <summary>
        /// Null parts are left out, so they read back as null.
        /// </summary>
        public XElement SerializeToXml()
        {
            // The element is named after the runtime type. TestName is always written, even when
            // null, as an empty element.
            var element = new XElement(GetType().Name, new XElement("TestName", TestName));
            if (Capability != null)
                element.Add(new XElement("Capability", Capability));
            if (DuplicatedDimension != null)
                element.Add(new XElement("DuplicatedDimension", DuplicatedDimension));
            return element;
        }

        public override bool Equals(object obj)
        {
            var that = obj as NamedTestSelector;
            return that != null && that.TestName == TestName && that.Capability == Capability && that.DuplicatedDimension == DuplicatedDimension;
        }

        public override int GetHashCode()
        {
            // The runtime type's hash is combined by XOR with each string's hash, and a null
            // string adds 0.
            return GetType().GetHashCode() ^ (TestName?.GetHashCode() ?? 0) ^ (Capability?.GetHashCode() ?? 0) ^ (DuplicatedDimension?.GetHashCode() ?? 0);
        }
    }
}
