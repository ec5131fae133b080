using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Core.ProjectItems;
using nCrunch.Common.Containers;

namespace nCrunch.Core.Events
{
    /// <summary>
    /// Components have joined the snapshot.
    /// </summary>
    public class ComponentsAddedEvent : RoutedEvent
    {
        public ComponentsAddedEvent(SnapshotComponent[] components)
        {
            Components = components;
        }

        public SnapshotComponent[] Components { get; private set; }

        protected override string GetEventSummary()
        {
            return Components.JoinAsStrings(Environment.NewLine);
        }
    }

    /// <summary>
    /// The same news as ComponentsAddedEvent with only the name, project file and target framework
    /// of each component, for listeners (such as the IDE side) that need no more.
    /// </summary>
    public class ComponentsAddedSimplifiedEvent : SharedEvent
    {
        public ComponentsAddedSimplifiedEvent(SnapshotComponent[] components)
        {
            Components = components.Select(c => new AddedComponent(c.UniqueName, c.ProjFilePath, c.VisibleTargetFramework)).ToArray();
        }

        public AddedComponent[] Components { get; private set; }

        protected override string GetEventSummary()
        {
            return Components.Select(c => c.ProjectFilePath).JoinAsStrings(Environment.NewLine);
        }

        [Serializable]
        public class AddedComponent
        {
            public AddedComponent(ComponentUniqueName uniqueName, FilePath projectFilePath, string visibleTargetFramework)
            {
                UniqueName = uniqueName;
                ProjectFilePath = projectFilePath;
                VisibleTargetFramework = visibleTargetFramework;
            }

            public ComponentUniqueName UniqueName { get; private set; }

            public FilePath ProjectFilePath { get; private set; }

            public string VisibleTargetFramework { get; private set; }
        }
    }

    /// <summary>
    /// A project could not be loaded as a component.
    /// </summary>
    public class ComponentLoadFailedEvent : SharedEvent
    {
        public ComponentLoadFailedEvent(FilePath projectFilePath)
        {
            ProjectFilePath = projectFilePath;
        }

        public FilePath ProjectFilePath { get; private set; }

        protected override string GetEventSummary()
        {
            return ProjectFilePath.ToString();
        }
    }

    /// <summary>
    /// A component's project file has changed on disk.
    /// </summary>
    public class ComponentProjectFileUpdatedEvent : RoutedEvent
    {
        public ComponentProjectFileUpdatedEvent(FilePath projectFilePath)
        {
            ProjectFilePath = projectFilePath;
        }

        public FilePath ProjectFilePath { get; private set; }

        protected override string GetEventSummary()
        {
            return ProjectFilePath.ToString();
        }
    }

    /// <summary>
    /// One of a component's assembly references has changed.
    /// </summary>
    public class ComponentAssemblyReferenceUpdatedEvent : RoutedEvent
    {
        public ComponentAssemblyReferenceUpdatedEvent(SnapshotComponent component, AssemblyReference assemblyReference)
        {
            Component = component;
            AssemblyReference = assemblyReference;
        }

        public SnapshotComponent Component { get; private set; }

        public AssemblyReference AssemblyReference { get; private set; }

        protected override string GetEventSummary()
        {
            return Component + ": " + AssemblyReference;
        }
    }

    /// <summary>
    /// A member (code file or content) has been added to a component.
    /// </summary>
    public class ComponentMemberAddedEvent : RoutedEvent
    {
        public ComponentMemberAddedEvent(SnapshotComponent component, SnapshotComponentMember member)
        {
            Component = component;
            Member = member;
        }

        public SnapshotComponent Component { get; private set; }

        public SnapshotComponentMember Member { get; private set; }

        protected override string GetEventSummary()
        {
            return Component + ": " + Member;
        }
    }

    /// <summary>
    /// The file of a member added to a component, for listeners that need no more.
    /// </summary>
    public class ComponentMemberAddedSimplifiedEvent : SharedEvent
    {
        public ComponentMemberAddedSimplifiedEvent(FilePath filePath)
        {
            FilePath = filePath;
        }

        public FilePath FilePath { get; private set; }

        protected override string GetEventSummary()
        {
            return FilePath.ToString();
        }
    }

    /// <summary>
    /// A component member's content has changed; a member excluded from automatic builds does not
    /// start a build by itself.
    /// </summary>
    public class ComponentMemberUpdatedEvent : RoutedEvent
    {
        public ComponentMemberUpdatedEvent(SnapshotComponent component, SnapshotComponentMember member, bool memberIsExcludedFromAutoBuild)
        {
            Component = component;
            Member = member;
            MemberIsExcludedFromAutoBuild = memberIsExcludedFromAutoBuild;
        }

        public SnapshotComponent Component { get; private set; }

        public SnapshotComponentMember Member { get; private set; }

        public bool MemberIsExcludedFromAutoBuild { get; private set; }

        protected override string GetEventSummary()
        {
            return Component + ": " + Member;
        }
    }

    /// <summary>
    /// Coverage report structures must be extracted for these components (for a coverage export).
    /// </summary>
    public class CoverageReportStructureNeedsToBeExtractedEvent : RoutedEvent
    {
        public CoverageReportStructureNeedsToBeExtractedEvent(IList<SnapshotComponent> snapshotComponents)
        {
            SnapshotComponents = snapshotComponents;
        }

        public IList<SnapshotComponent> SnapshotComponents { get; private set; }

        protected override string GetEventSummary()
        {
            return SnapshotComponents.JoinAsStrings(Environment.NewLine);
        }
    }
}
