/*
 * Test selector that matches a test only when the test's namespace equals Namespace exactly. It
 * serialises to XML under an element named after its runtime type. Equality, hashing and ordering
 * all go through the Namespace string.
 */
using System;
using System.Xml.Linq;
using nCrunch.Common;

namespace nCrunch.Core.Configuration.IgnoredTestSelectors
{
    public class NamespaceTestSelector : ITestSelector, IComparable
    {
        #region Properties

        public string Namespace { get; set; }

        #endregion

        #region Serialisation

        public static ITestSelector DeserializeFromXml(XElement element)
        {
            var result = new NamespaceTestSelector();

            // A missing Namespace child leaves Namespace null; such a selector then matches only
            // tests whose GetNamespace returns null.
            var namespaceElement = element.Element("Namespace");
            if ( namespaceElement != null )
                result.Namespace = namespaceElement.Value;

            return result;
        }

        public XElement SerializeToXml()
        {
            return new XElement(GetType().Name,
                      new XElement("Namespace", Namespace));
        }

        #endregion

        #region Overrides

        public override bool Equals(object obj)
        {
            return obj is NamespaceTestSelector && Equals((NamespaceTestSelector) obj);
        }

        protected bool Equals(NamespaceTestSelector other)
        {
            return string.Equals(Namespace, other.Namespace);
        }

        public override int GetHashCode()
        {
            // The type's hash is mixed in, so selectors of different kinds with the same text hash
            // differently.
            return (Namespace != null ? Namespace.GetHashCode() : 0) ^ GetType().GetHashCode();
        }

        public static bool operator ==(NamespaceTestSelector left, NamespaceTestSelector right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(NamespaceTestSelector left, NamespaceTestSelector right)
        {
            return !Equals(left, right);
        }

        #endregion

        #region Implementation of IComparable

        public int CompareTo(object obj)
        {
            // Any object that is not a NamespaceTestSelector makes this instance sort first.
            if ( !(obj is NamespaceTestSelector) )
                return -1;

            var other = (NamespaceTestSelector) obj;
            // The other selector's text is compared against this one, so an ascending sort orders
            // namespaces descending; a null Namespace on the other selector throws
            // NullReferenceException.
            return other.Namespace.CompareTo(Namespace);
        }

        #endregion

        #region Implementation of ITestSelector

        public bool IsMatch(TestName testName)
        {
            // The comparison is exact and case-sensitive, so tests in a child namespace do not
            // match.
            return testName.GetNamespace() == Namespace;
        }

        #endregion
    }
}
