/*
 * Case-insensitive set of exclusion strings that round-trips through XML as a flat list of Value
 * children and compares as a set, ignoring order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace nCrunch.Client.Settings;
 
public class HotSpotsExclusions: HashSet<string>
{
    /// <summary>
    /// The invariant-culture ignore-case comparer means entries differing only in letter case
    /// collapse into one, so a duplicate in the input is dropped without error.
    /// </summary>
    public HotSpotsExclusions(params string[] exclusions)
        : base(StringComparer.InvariantCultureIgnoreCase)
    {
        foreach (string exclusion in exclusions)
            Add(exclusion);
    }

    /// <summary>
    /// Only direct Value children are read and other children are ignored, so an element with none
    /// gives an empty set.
    /// </summary>
    public static HotSpotsExclusions FromXml(XElement element)
    {
        var exclusions = new List<string>();
        foreach (var valueElement in element.Elements("Value"))
        {
            exclusions.Add(valueElement.Value);
        }
        return new HotSpotsExclusions(exclusions.ToArray());
    }

    /// <summary>
    /// Appends to the caller's element and does not clear it; entries come out in set enumeration
    /// order.
    /// </summary>
    public void ToXml(XElement element)
    {
        foreach (var exclusion in this)
            element.Add(new XElement("Value", exclusion));
    }

    #region Equality members

    protected bool Equals(HotSpotsExclusions other)
    {
        // SetEquals uses this set's comparer, so order is ignored.
        return SetEquals(other);
    }

    public override bool Equals(object obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != GetType()) return false;
        return Equals((HotSpotsExclusions)obj);
    }

    #endregion
}
