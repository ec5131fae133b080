/*
 * Works out which solution components each component depends on, fills each component's dependency
 * list, and collects project references that cannot be matched to any component.
 * RefreshAllComponentDependencies clears every component's cache in its own pass before any
 * component is resolved. ResolveComponentDependencies then runs the explicit pass and passes the
 * explicit results to the implicit pass so they are not added again. Explicit references are
 * matched by target framework compatibility, while implicit ones are matched by exact framework
 * name. Components that have load errors still count as found but are left out of the dependency
 * list.
 */
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Core.ProjectItems;
using System;
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Core;

public static class ComponentDependencyResolver
{
    public static void RefreshAllComponentDependencies(IList<SnapshotComponent> allComponents, IList<AssemblyReference> unresolvedProjectDependencies)
    {
        allComponents.Do(x => x.ClearDependencyCache());
        allComponents.Do(x => ResolveComponentDependencies(x, allComponents, unresolvedProjectDependencies));
    }

    public static void ResolveComponentDependencies(SnapshotComponent component, IList<SnapshotComponent> allComponentsInSolution, IList<AssemblyReference> unresolvedProjectDependencies)
    {
        var resolvedDependencies = new List<ComponentReference>();

        resolvedDependencies.AddRange(resolveExplicitDependencies(component, allComponentsInSolution, unresolvedProjectDependencies));
        // A fresh name set is built from the explicit results, so the implicit pass can add to it
        // without touching anything else.
        resolvedDependencies.AddRange(resolveImplicitDependencies(component, allComponentsInSolution, unresolvedProjectDependencies, resolvedDependencies.Select(d => d.Component.UniqueName).ToHashSet()));

        component.SnapshotComponentDependencies = resolvedDependencies.ToArray();
    }

    private static List<ComponentReference> resolveExplicitDependencies(SnapshotComponent component, IList<SnapshotComponent> allComponentsInSolution, IList<AssemblyReference> unresolvedProjectDependencies)
    {
        var resolvedDependencies = new List<ComponentReference>();
        var alreadyResolvedReferencePaths = new HashSet<FilePath>();

        // A reference counts as unresolved only when no component with its project path can be
        // found. A found component with load errors is treated as resolved but is not listed.
        foreach (var reference in component.ProjectReferences)
        {
            if (reference.File.IsImplicitReference)
                continue;

            // A project path is recorded only after it resolves, so a later reference to the same
            // path is skipped, while one that failed is tried again.
            if (alreadyResolvedReferencePaths.Contains(reference.File.Path))
                continue;

            // A semicolon-separated framework list overrides this component's own framework, and
            // each entry picks its own best build of the referenced project. For example,
            // "net48;net6.0" can add two dependencies from one reference.
            if (!reference.File.SpecifiedTargetFrameworks.IsEmptyOrNull())
            {
                var targetedComponents = reference.File.SpecifiedTargetFrameworks.Split(';');

                var anyReferencedComponentsResolved = false;

                foreach (var targetFramework in targetedComponents)
                {
                    var candidateComponent = getMostCompatibleComponentForTargetFramework(allComponentsInSolution, reference.File.Path, new ComparableTargetFramework(targetFramework));
                    if (candidateComponent == null)
                        continue;
                        
                    if (candidateComponent.LoadErrors.Count == 0)
                        resolvedDependencies.Add(new ComponentReference(candidateComponent, reference.File.Properties, reference.File.IsImplicitReference, reference.File.IsCopiedReference));

                    anyReferencedComponentsResolved = true;
                }

                // Each framework in the list counts as resolved if any candidate was found, even
                // one with load errors.
                if (!anyReferencedComponentsResolved)
                {
                    unresolvedProjectDependencies.Add(reference);
                    continue;
                }
                    
                alreadyResolvedReferencePaths.Add(reference.File.Path);
                    
                continue;
            }

            // With no framework list, the referenced project is matched against this component's
            // own framework, or against its platform when it has none.
            var referencedComponent = getMostCompatibleComponentForTargetFramework(allComponentsInSolution, reference.File.Path, getComparableTargetFramework(component));
            if (referencedComponent != null)
            {
                if (referencedComponent.LoadErrors.Count == 0)
                    resolvedDependencies.Add(new ComponentReference(referencedComponent, reference.File.Properties, reference.File.IsImplicitReference, reference.File.IsCopiedReference));

                alreadyResolvedReferencePaths.Add(reference.File.Path);
                continue;
            }

            unresolvedProjectDependencies.Add(reference);
        }

        Logger.LogLine($"Component {component} has resolved explicit dependencies:\r\n" + resolvedDependencies.Select(d => d.Component).JoinAsStrings("\r\n"));
            
        return resolvedDependencies;
    }

    private static List<ComponentReference> resolveImplicitDependencies(SnapshotComponent component, IList<SnapshotComponent> allComponentsInSolution, IList<AssemblyReference> unresolvedProjectDependencies, HashSet<ComponentUniqueName> alreadyResolvedReferences)
    {
        var resolvedDependencies = new List<ComponentReference>();

        foreach (var reference in component.ProjectReferences)
        {
            if (!reference.File.IsImplicitReference)
                continue;

            // Entries are trimmed here. An empty entry matches any component with the referenced
            // project path.
            var candidateComponents = reference.File.SpecifiedTargetFrameworks.Split(';').Select(t => t.Trim());

            foreach (var targetFramework in candidateComponents)
            {
                // Frameworks are compared as exact strings, ignoring case, with no compatibility
                // ranking. FirstOrDefault takes the first component in solution order.
                var referencedComponent = allComponentsInSolution.FirstOrDefault(c => c.ProjFilePath == reference.File.Path && (targetFramework.IsEmptyOrNull() || targetFramework.CompareCaseInsensitive(c.TargetFramework)));
                if (referencedComponent == null)
                {
                    // A miss is recorded as unresolved only when the project has no component at
                    // all for any framework, and only once per path across all components.
                    if (!allComponentsInSolution.Any(c => c.ProjFilePath == reference.File.Path))
                    {
                        if (!unresolvedProjectDependencies.Any(d => d.File.Path == reference.File.Path))
                            unresolvedProjectDependencies.Add(reference);
                    }

                    continue;
                }

                // The set holds both the explicit results and the implicit matches added below, so
                // one component is never listed twice.
                if (alreadyResolvedReferences.Contains(referencedComponent.UniqueName))
                    continue;

                resolvedDependencies.Add(new ComponentReference(referencedComponent, reference.File.Properties, reference.File.IsImplicitReference, reference.File.IsCopiedReference));
                alreadyResolvedReferences.Add(referencedComponent.UniqueName);
            }
        }

        Logger.LogLine($"Component {component} has resolved implicit dependencies:\r\n" + resolvedDependencies.Select(d => d.Component).JoinAsStrings("\r\n"));

        return resolvedDependencies;
    }

    /// <summary>
    /// Components with no framework string fall back to their platform type's comparable framework.
    /// If both are missing, the empty framework string is wrapped as it is.
    /// </summary>
    private static ComparableTargetFramework getComparableTargetFramework(SnapshotComponent component)
    {
        if (component.TargetFramework.IsEmptyOrNull() && component.PlatformType != null)
            return component.PlatformType.GetComparableTargetFramework();

        return new ComparableTargetFramework(component.TargetFramework);
    }

    /// <summary>
    /// Only components built from projectFilePath are candidates, and an exact framework match
    /// returns at once. Otherwise candidates are sorted into three groups, tried in order: same
    /// platform with a major version no higher than the requested one (requested 6 allows
    /// candidates with major 5 or 6, not 7), then netstandard builds, then everything else. Null
    /// comes back only when no component has this path.
    /// </summary>
    private static SnapshotComponent getMostCompatibleComponentForTargetFramework(IList<SnapshotComponent> allComponentsInSolution, FilePath projectFilePath, ComparableTargetFramework targetFramework)
    {
        var allowableCompatibleMatches = new List<ComponentWithComparableTargetFramework>();
        var netstandardMatches = new List<ComponentWithComparableTargetFramework>();
        var definitelyIncompatibleMatches = new List<ComponentWithComparableTargetFramework>();

        foreach (var compatibilityTestComponent in allComponentsInSolution)
        {
            if (compatibilityTestComponent.ProjFilePath != projectFilePath)
                continue;

            var compatibleTargetFramework = getComparableTargetFramework(compatibilityTestComponent);
            if (compatibleTargetFramework.CompareTo(targetFramework) == 0)
                return compatibilityTestComponent;

            var component = new ComponentWithComparableTargetFramework { Component = compatibilityTestComponent, TargetFramework = compatibleTargetFramework };

            // A candidate without a framework string of its own always lands in the least
            // preferred group.
            if (targetFramework != null && compatibilityTestComponent.TargetFramework != null)
            {
                if (compatibleTargetFramework.PlatformIsEqual(targetFramework) && targetFramework.MajorVersion >= compatibleTargetFramework.MajorVersion)
                    allowableCompatibleMatches.Add(component);
                else if (compatibleTargetFramework.PlatformName == "netstandard")
                    netstandardMatches.Add(component);
                else
                    definitelyIncompatibleMatches.Add(component);
            }
            else
            {
                definitelyIncompatibleMatches.Add(component);
            }
        }

        if (allowableCompatibleMatches.Count > 0)
            return getBestMatch(allowableCompatibleMatches, targetFramework);

        if (netstandardMatches.Count > 0)
            return getBestMatch(netstandardMatches, targetFramework);
            
        if (definitelyIncompatibleMatches.Count > 0)
            return getBestMatch(definitelyIncompatibleMatches, targetFramework);

        return null;
    }

    /// <summary>
    /// Options are ordered from highest framework down, and the first one not above the limit is
    /// returned. For netstandard groups the limit is the value from
    /// GetHighestSupportedNetstandardTarget, and any option passes when that value is null. If
    /// nothing is at or below the limit, the first option in the list is returned in its original
    /// order.
    /// </summary>
    private static SnapshotComponent getBestMatch(List<ComponentWithComparableTargetFramework> options, ComparableTargetFramework targetFramework)
    {
        if (options.First().TargetFramework.PlatformName == "netstandard")
        {
            var highestTarget = targetFramework.GetHighestSupportedNetstandardTarget();
            foreach (var option in options.OrderByDescending(o => o.TargetFramework))
            {
                if (highestTarget == null)
                    return option.Component;

                if (option.TargetFramework.CompareTo(highestTarget) <= 0)
                    return option.Component;
            }
        }
        else
        {
            foreach (var option in options.OrderByDescending(o => o.TargetFramework))
            {
                if (option.TargetFramework.CompareTo(targetFramework) <= 0)
                    return option.Component;
            }
        }

        return options.First().Component;
    }

    /// <summary>
    /// Both options go in as candidates, but only those whose project path equals option1's take
    /// part, so option2 is considered only when it comes from the same project.
    /// </summary>
    public static SnapshotComponent GetBestMatch(SnapshotComponent matchTarget, SnapshotComponent option1, SnapshotComponent option2)
    {
        return getMostCompatibleComponentForTargetFramework(new[] { option1, option2 }, option1.ProjFilePath, getComparableTargetFramework(matchTarget));
    }

    /// <summary>
    /// Pairs a component with its computed framework, so sorting and comparing do not recompute it.
    /// </summary>
    private class ComponentWithComparableTargetFramework
    {
        public SnapshotComponent Component;
        public ComparableTargetFramework TargetFramework;
    }
}
