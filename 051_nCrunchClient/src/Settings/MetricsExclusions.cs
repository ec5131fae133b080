/*
 * Set of metrics exclusion strings, compared without regard to letter case. It is saved as one
 * Value child element per entry and loaded back from those elements. Two instances are equal when
 * they hold the same entries in any order and share the exact runtime type.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace nCrunch.Client.Settings
{
    public class MetricsExclusions : HashSet<string>
    {
        /// <summary>
        /// Adding through a case-insensitive comparer means "Foo" and "FOO" in the arguments leave
        /// a single entry, the first one seen.
        /// </summary>
        public MetricsExclusions(params string[] exclusions)
            : base(StringComparer.InvariantCultureIgnoreCase)
        {
            foreach (string exclusion in exclusions)
                Add(exclusion);
        }

        /// <summary>
        /// Ignores children not named Value, and an element without any gives an empty set.
        /// </summary>
        public static MetricsExclusions FromXml(XElement element)
        {
            var exclusions = new List<string>();
            foreach (var valueElement in element.Elements("Value"))
            {
                exclusions.Add(valueElement.Value);
            }
            return new MetricsExclusions(exclusions.ToArray());
        }

        /// <summary>
        /// Adds Value elements to whatever the caller's element already holds.
        /// </summary>
        public void ToXml(XElement element)
        {
            foreach (var exclusion in this)
                element.Add(new XElement("Value", exclusion));
        }

        #region Equality members

        protected bool Equals(MetricsExclusions other)
        {
            return SetEquals(other);
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check makes instances of any subclass unequal to this type even with
            // identical entries.
            if (obj.GetType() != GetType()) return false;
            return Equals((MetricsExclusions)obj);
        }

        #endregion
    }
}
