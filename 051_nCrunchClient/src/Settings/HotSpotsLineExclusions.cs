/*
 * Ordered list of exclusion strings that round-trips through XML as Value children. Unlike the
 * set-based exclusion types, it keeps duplicates, case and order, and two lists are equal only
 * when they hold the same strings in the same sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace nCrunch.Client.Settings
{
    public class HotSpotsLineExclusions : List<string>
    {
        public HotSpotsLineExclusions(params string[] exclusions)
        {
            foreach (string exclusion in exclusions)
                Add(exclusion);
        }

        /// <summary>
        /// Reads only direct Value children in document order, so an element with none gives an
        /// empty list.
        /// </summary>
        public static HotSpotsLineExclusions FromXml(XElement element)
        {
            var exclusions = new List<string>();
            foreach (var valueElement in element.Elements("Value"))
            {
                exclusions.Add(valueElement.Value);
            }
            return new HotSpotsLineExclusions(exclusions.ToArray());
        }

        /// <summary>
        /// Appends after any existing content of the caller's element, in list order.
        /// </summary>
        public void ToXml(XElement element)
        {
            foreach (var exclusion in this)
                element.Add(new XElement("Value", exclusion));
        }

        #region Equality members

        protected bool Equals(HotSpotsLineExclusions other)
        {
            // SequenceEqual uses the default string comparer, which is ordinal and case-sensitive,
            // so ["a","B"] differs from ["B","a"] and from ["a","b"].
            return this.SequenceEqual(other);
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((HotSpotsLineExclusions)obj);
        }

        #endregion
    }
}
