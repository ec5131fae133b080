/*
 * Parses dependency strings of the form name or name:framework into ProjectDependency entries,
 * merging entries that share a name. It is enumerable in first-seen name order, and equality
 * compares entries pairwise in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.Containers;

namespace nCrunch.Client.Settings;

public class ProjectDependencies: IEnumerable<ProjectDependency>
{
    private readonly List<ProjectDependency> _dependencies;

    /// <summary>
    /// Split on ':' takes the framework only when there are exactly two parts: "Core:net48" gives
    /// Core with net48, while "Core" and "a:b:c" give an empty framework. Names are grouped
    /// case-sensitively, so "Core:x" and "Core:y" become one entry whose frameworks pass through
    /// JoinAsStrings with ";". A null array throws from Select.
    /// </summary>
    public ProjectDependencies(string[] strings) 
    {
        _dependencies = strings.Select(s =>
        {
            var parts = s.Split(':');
            var name = parts[0];
            var targetFramework = parts.Length == 2 ? parts[1] : "";
            return new
            {
                name,
                targetFramework
            };
        }).GroupBy(k => k.name)
        .Select(s => new ProjectDependency { Name = s.Key, TargetFramework = s.Select(k => k.targetFramework).JoinAsStrings(";") })
        .ToList();
    }

    public IEnumerator<ProjectDependency> GetEnumerator()
    {
        return _dependencies.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    protected bool Equals(ProjectDependencies other)
    {
        // The list is always set by the constructor, so these null checks only matter if that
        // changes.
        if ((_dependencies == null) != (other._dependencies == null))
            return false;
        if (_dependencies == null)
            return true;

        if (_dependencies.Count != other._dependencies.Count)
            return false;

        // The comparison depends on order, so the same dependencies listed in a different order
        // are unequal.
        for (int i = 0; i < _dependencies.Count; i++)
            if (!_dependencies[i].Equals(other._dependencies[i]))
                return false;

        return true;
    }

    public override bool Equals(object obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != GetType()) return false;
        return Equals((ProjectDependencies) obj);
    }
}
