/*
 * Holds a component's full dependency set together with the subset that comes from explicit
 * references. The implicit dependencies are worked out on demand as the difference between the two
 * sets.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;

namespace nCrunch.Core
{
    public class FlattenedComponentDependencies
    {
        /// <summary>
        /// The same set instance serves as both AllDependencies and ExplicitDependencies, so
        /// GetImplicitDependencies returns an empty set.
        /// </summary>
        public FlattenedComponentDependencies(HashSet<SnapshotComponent> explicitDependencies)
        {
            AllDependencies = explicitDependencies;
            ExplicitDependencies = explicitDependencies;
        }

        public FlattenedComponentDependencies(HashSet<SnapshotComponent> allDependencies, HashSet<SnapshotComponent> explicitDependencies)
        {
            AllDependencies = allDependencies;
            ExplicitDependencies = explicitDependencies;
        }

        public HashSet<SnapshotComponent> AllDependencies { get; }

        public HashSet<SnapshotComponent> ExplicitDependencies { get; }

        /// <summary>
        /// The result is built in a new set, so removing the explicit members leaves
        /// AllDependencies unchanged.
        /// </summary>
        public HashSet<SnapshotComponent> GetImplicitDependencies()
        {
            var implicitDependencies = new HashSet<SnapshotComponent>(AllDependencies);
            foreach (var explicitDependency in ExplicitDependencies)
                implicitDependencies.Remove(explicitDependency);
            return implicitDependencies;
        }

        /// <summary>
        /// The explicit set is rebuilt by UniqueName from the cloned full set, so both sets of the
        /// copy draw their members from one collection. Any explicit dependency that is missing
        /// from AllDependencies is dropped from the copy.
        /// </summary>
        public FlattenedComponentDependencies Clone()
        {
            var allDependencies = AllDependencies.Clone();

            var explicitDependencyNames = ExplicitDependencies.Select(d => d.UniqueName).ToHashSet();
            var explicitDependencies = allDependencies.Where(c => explicitDependencyNames.Contains(c.UniqueName)).ToHashSet();

            return new FlattenedComponentDependencies(allDependencies, explicitDependencies);
        }

    }
}
