/*
 * Test selector that matches when the string form of a test name begins with StartsWithText.
 * Serialisation, equality, hashing and ordering all use that text.
 */
using System;
using System.Xml.Linq;
using nCrunch.Common;

namespace nCrunch.Core.Configuration.IgnoredTestSelectors
{
    public class StartsWithTestSelector : ITestSelector, IComparable
    {
        #region Properties

        public string StartsWithText { get; set; }

        #endregion

        #region Serialisation

        public static ITestSelector DeserializeFromXml(XElement element)
        {
            var result = new StartsWithTestSelector();

            var namespaceElement = element.Element("StartsWithText");
            // A missing StartsWithText child leaves the text null, and IsMatch then throws
            // ArgumentNullException from StartsWith.
            if ( namespaceElement != null )
                result.StartsWithText = namespaceElement.Value;

            return result;
        }

        public XElement SerializeToXml()
        {
            return new XElement(GetType().Name,
                      new XElement("StartsWithText", StartsWithText));
        }

        #endregion

        #region Overrides

        public override bool Equals(object obj)
        {
            return obj is StartsWithTestSelector && Equals((StartsWithTestSelector) obj);
        }

        protected bool Equals(StartsWithTestSelector other)
        {
            return string.Equals(StartsWithText, other.StartsWithText);
        }

        public override int GetHashCode()
        {
            // The type's hash is mixed in, so selectors of different kinds with equal text hash
            // differently.
            return (StartsWithText != null ? StartsWithText.GetHashCode() : 0) ^ GetType().GetHashCode();
        }

        public static bool operator ==(StartsWithTestSelector left, StartsWithTestSelector right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(StartsWithTestSelector left, StartsWithTestSelector right)
        {
            return !Equals(left, right);
        }

        #endregion

        #region Implementation of IComparable

        public int CompareTo(object obj)
        {
            // Any object that is not a StartsWithTestSelector makes this instance sort first.
            if ( !(obj is StartsWithTestSelector) )
                return -1;

            var other = (StartsWithTestSelector) obj;
            // The other selector's text is compared against this one, giving descending order when
            // sorted ascending; a null text on the other selector throws NullReferenceException.
            return other.StartsWithText.CompareTo(StartsWithText);
        }

        #endregion

        #region Implementation of ITestSelector

        public bool IsMatch(TestName testName)
        {
            // Matching uses TestName.ToString rather than FullTestName, and string.StartsWith with
            // a string argument makes a case-sensitive, culture-sensitive comparison.
            return testName.ToString().StartsWith(StartsWithText);
        }

        #endregion
    }
}
