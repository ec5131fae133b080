/*
 * Test selector that matches when a regular expression finds a match anywhere in the test's full
 * name. The pattern is compiled once, when RegularExpression is set. Its text, not the compiled
 * Regex, is what gets serialised, compared and hashed.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using nCrunch.Common;

namespace nCrunch.Core.Configuration.IgnoredTestSelectors
{
    public class RegexTestSelector : ITestSelector, IComparable
    {
        /// <summary>
        /// Null until RegularExpression is set; reading RegularExpression or calling IsMatch before
        /// then throws NullReferenceException.
        /// </summary>
        private Regex _regex;

        #region Properties

        public string RegularExpression
        {
            get => _regex.ToString();
            // An invalid pattern makes the Regex constructor throw ArgumentException here, so
            // DeserializeFromXml passes that exception on.
            set => _regex = new Regex(value);
        }

        #endregion

        #region Overrides

        public override bool Equals(object obj)
        {
            return obj is RegexTestSelector && Equals((RegexTestSelector) obj);
        }

        protected bool Equals(RegexTestSelector other)
        {
            // Regex does not override Equals, so selectors are compared by their pattern text.
            return Equals(_regex?.ToString(), other._regex?.ToString());
        }

        public override int GetHashCode()
        {
            return  (_regex != null ? _regex.ToString().GetHashCode() : 0) ^ GetType().GetHashCode();
        }

        public static bool operator ==(RegexTestSelector left, RegexTestSelector right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(RegexTestSelector left, RegexTestSelector right)
        {
            return !Equals(left, right);
        }

        #endregion

        #region Implementation of IComparable

        public int CompareTo(object obj)
        {
            // Any object that is not a RegexTestSelector makes this instance sort first.
            if (!(obj is RegexTestSelector))
                return -1;

            var other = (RegexTestSelector)obj;
            // The other selector's pattern is compared against this one, giving descending order
            // when sorted ascending; either selector with no pattern throws.
            return other.RegularExpression.CompareTo(RegularExpression);
        }

        #endregion

        #region Serialisation

        public XElement SerializeToXml()
        {
            return new XElement(GetType().Name,
                      new XElement("RegularExpression", RegularExpression));
        }

        public static ITestSelector DeserializeFromXml(XElement element)
        {
            var result = new RegexTestSelector();

            var namespaceElement = element.Element("RegularExpression");
            // A missing RegularExpression child leaves the regex unset, so the result throws when
            // matched or serialised.
            if ( namespaceElement != null )
                result.RegularExpression = namespaceElement.Value;

            return result;
        }

        #endregion

        #region Implementation of ITestSelector

        public bool IsMatch(TestName testName)
        {
            // The match is unanchored, so a pattern such as "Fast" matches any full name that
            // contains it, unless the pattern itself uses ^ or $.
            return _regex.IsMatch(testName.FullTestName);
        }

        #endregion
    }
}
