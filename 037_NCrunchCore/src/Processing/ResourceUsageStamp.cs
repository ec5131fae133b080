/*
 * Immutable set of named resources that a task uses either exclusively or inclusively, used to
 * decide whether two tasks may run together. The constructor removes duplicates from both lists,
 * sorts them, and computes a hash and a sortable string once, so equality, hashing and ordering do
 * not depend on input order or repeats. Two stamps conflict when an exclusive resource of one
 * appears in either list of the other; two inclusive uses of the same name never conflict.
 * MergeWith returns a new stamp that covers both inputs.
 */
using System;
using System.Linq;
using System.Text;
using nCrunch.Common.Containers;

namespace nCrunch.Core.Processing
{
    [Serializable]
    public class ResourceUsageStamp : IComparable<ResourceUsageStamp>, IComparable
    {
        public const string ParallelTestingDisabled = "Parallel Testing Disabled";
        public const string Debugger = "Debugger";
        public const string TestRunner = "Test Runner";

        private readonly string[] _exclusivelyUsedResources;
        private readonly string[] _inclusivelyUsedResources;

        private readonly int _hashCode;
        private readonly string _sortableContent;

        public static ResourceUsageStamp Empty = new ResourceUsageStamp();

        public ResourceUsageStamp(string[] exclusivelyUsedResources = null, string[] inclusivelyUsedResources = null)
        {
            _inclusivelyUsedResources = inclusivelyUsedResources ?? new string[] {};
            _exclusivelyUsedResources = exclusivelyUsedResources ?? new string[] {};

            // Sorting is required: Equals compares the lists element by element, and
            // GetConflictingResources uses a sorted-list intersection.
            _inclusivelyUsedResources = _inclusivelyUsedResources.Distinct().OrderBy(x => x).ToArray();
            _exclusivelyUsedResources = _exclusivelyUsedResources.Distinct().OrderBy(x => x).ToArray();

            _hashCode = 0;

            var workingSortableContent = new StringBuilder(_exclusivelyUsedResources.Length*100 + _inclusivelyUsedResources.Length);

            foreach (var inclusiveResource in _inclusivelyUsedResources)
            {
                workingSortableContent.Append(inclusiveResource);
                _hashCode = _hashCode ^ inclusiveResource.GetHashCode() ^ 7; // Use 7 so the same string used exclusively produces a different hash code
            }

            // The separator keeps the two lists apart: inclusive "a" with exclusive "b" gives
            // "a\nb", while inclusive "ab" gives "ab\n".
            workingSortableContent.Append("\n");

            foreach (var exclusiveResource in _exclusivelyUsedResources)
            {
                workingSortableContent.Append(exclusiveResource);
                _hashCode ^= exclusiveResource.GetHashCode();
            }

            _sortableContent = workingSortableContent.ToString();
        }

        public bool IsEmpty()
        {
            return _exclusivelyUsedResources.Length == 0 && _inclusivelyUsedResources.Length == 0;
        }

        public string[] InclusivelyUsedResources
        {
            get { return _inclusivelyUsedResources; }
        }

        public string[] ExclusivelyUsedResources
        {
            get { return _exclusivelyUsedResources; }
        }

        public int CompareTo(ResourceUsageStamp other)
        {
            // A null stamp gives -1, which places this stamp before it.
            if (other == null)
                return -1;

            if (Equals(other))
                return 0;

            // The arguments are reversed, so stamps sort in descending order of content: "a\n"
            // against "b\n" gives "b".CompareTo("a") = 1, putting "a" after "b".
            return other._sortableContent.CompareTo(_sortableContent);
        }

        public int CompareTo(object obj)
        {
            // Null and objects of any other type also give -1.
            if (!(obj is ResourceUsageStamp))
                return -1;

            return CompareTo((ResourceUsageStamp) obj);
        }

        public override bool Equals(object obj)
        {
            var stamp = obj as ResourceUsageStamp;
            if (stamp == null)
                return false;

            // The precomputed hash rejects most unequal stamps before the arrays are compared.
            if (stamp._hashCode != _hashCode)
                return false;

            if (stamp._exclusivelyUsedResources.Length != _exclusivelyUsedResources.Length)
                return false;

            if (stamp._inclusivelyUsedResources.Length != _inclusivelyUsedResources.Length)
                return false;

            // Element-wise comparison is valid only because both arrays were sorted and
            // deduplicated in the constructor.
            for(var i = 0; i < _exclusivelyUsedResources.Length; i++)
                if (stamp._exclusivelyUsedResources[i] != _exclusivelyUsedResources[i])
                    return false;

            for (var i = 0; i < _inclusivelyUsedResources.Length; i++)
                if (stamp._inclusivelyUsedResources[i] != _inclusivelyUsedResources[i])
                    return false;

            return true;
        }

        public override int GetHashCode()
        {
            return _hashCode;
        }

        public static bool operator ==(ResourceUsageStamp first, ResourceUsageStamp second)
        {
            // The static object.Equals avoids calling this operator again and recursing.
            if (Equals(first, null) && Equals(second, null))
                return true;

            if (Equals(first, null))
                return false;

            return first.Equals(second);
        }

        public static bool operator !=(ResourceUsageStamp first, ResourceUsageStamp second)
        {
            return !(first == second);
        }

        public bool IsInConflictWith(ResourceUsageStamp other)
        {
            // Exclusive against exclusive, or exclusive against inclusive in either direction, is
            // a conflict. For example, exclusive "Debugger" against inclusive "Debugger"
            // conflicts, but inclusive against inclusive does not.
            return _exclusivelyUsedResources.HasIntersectingValues(other._exclusivelyUsedResources) ||
                _exclusivelyUsedResources.HasIntersectingValues(other._inclusivelyUsedResources) ||
                _inclusivelyUsedResources.HasIntersectingValues(other._exclusivelyUsedResources);
        }

        public string[] GetConflictingResources(ResourceUsageStamp other)
        {
            var conflictingResources = _exclusivelyUsedResources.GetIntersectionFromSortedLists(other._exclusivelyUsedResources).ToList();
            conflictingResources.AddRange(_exclusivelyUsedResources.GetIntersectionFromSortedLists(other._inclusivelyUsedResources));
            conflictingResources.AddRange(_inclusivelyUsedResources.GetIntersectionFromSortedLists(other._exclusivelyUsedResources));
            // A name that is exclusive here and in both lists of the other stamp turns up twice,
            // so Distinct removes the repeat.
            return conflictingResources.Distinct().ToArray();
        }

        public ResourceUsageStamp MergeWith(ResourceUsageStamp other)
        {
            // The constructor removes duplicates and sorts again, so the merged stamp meets the
            // same rules as any other.
            return new ResourceUsageStamp(
                ExclusivelyUsedResources.Concat(other.ExclusivelyUsedResources).Distinct().ToArray(), 
                InclusivelyUsedResources.Concat(other.InclusivelyUsedResources).Distinct().ToArray());
        }

        public override string ToString()
        {
            return string.Format("[Resources:X={0}, I={1}]", _exclusivelyUsedResources.JoinAsStrings(";"), _inclusivelyUsedResources.JoinAsStrings(";"));
        }
    }
}
