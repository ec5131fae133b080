/*
 * Ignored-test selector that matches tests by fixture name and by Dimension, which is compared
 * against the test's DistributedCapability. Equality, hash and ordering all use those two strings.
 * The XML form stores them as child elements and leaves out Dimension when it is null.
 */
using System;
using System.Xml.Linq;
using nCrunch.Common;

namespace nCrunch.Core.Configuration.IgnoredTestSelectors
{
    public class FixtureTestSelector : ITestSelector, IComparable
    {
        protected bool Equals(FixtureTestSelector other)
        {
            return string.Equals(FixtureName, other.FixtureName) && string.Equals(Dimension, other.Dimension);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = GetType().GetHashCode();
                if (FixtureName != null)
                    hashCode = hashCode ^ FixtureName.GetHashCode();
                if (Dimension != null)
                    hashCode = hashCode ^ Dimension.GetHashCode();
                return hashCode;
            }
        }

        public static bool operator ==(FixtureTestSelector left, FixtureTestSelector right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(FixtureTestSelector left, FixtureTestSelector right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// Objects that are not FixtureTestSelector sort as -1. Otherwise the other selector's
        /// fixture name is compared with this one's, and Dimension breaks ties.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (!(obj is FixtureTestSelector))
                return -1;

            var o = (FixtureTestSelector)obj;

            int result;

            if ((result = ComparisonHelper.Compare(o.FixtureName, FixtureName)) == 0)
                result = ComparisonHelper.Compare(o.Dimension, Dimension);

            return result;
        }

        /// <summary>
        /// Both values must be exactly equal. A null Dimension matches only tests whose
        /// DistributedCapability is also null.
        /// </summary>
        public bool IsMatch(TestName testName)
        {
            return testName.FixtureNameWithParameters == FixtureName && testName.DistributedCapability == Dimension;
        }

        public string FixtureName { get; set; }
        public string Dimension { get; set; }

        /// <summary>
        /// Missing elements leave the properties null. Trailing dots are trimmed from the fixture
        /// name, so "My.Fixture." becomes "My.Fixture".
        /// </summary>
        public static ITestSelector DeserializeFromXml(XElement element)
        {
            var selector = new FixtureTestSelector();

            var fixtureNameElement = element.Element("FixtureName");
            if (fixtureNameElement != null)
                selector.FixtureName = fixtureNameElement.Value.TrimEnd('.');

            var dimensionElement = element.Element("Dimension");
            if (dimensionElement != null)
                selector.Dimension = dimensionElement.Value;

            return selector;
        }

        public XElement SerializeToXml()
        {
            if (Dimension == null)
            {
                return new XElement(GetType().Name, new XElement("FixtureName", FixtureName));
            }
            
            return new XElement(GetType().Name,
                new XElement("FixtureName", FixtureName),
                new XElement("Dimension", Dimension)
                );
        }

        public override bool Equals(object obj)
        {
            return (obj is FixtureTestSelector) && Equals((FixtureTestSelector) obj);
        }
    }
}
