/*
 * Holds one solution snapshot: its project components and its members, written to and read from a
 * custom serializer in a fixed field order. Changes to each list are made under a lock on that
 * list. When a component is added without a mapping id, it is given the lowest unused id. Removing
 * a component also releases its build output's workspace usage. The cache storage directory is
 * worked out from the solution path and a settings value, and it is reset whenever the solution
 * path changes.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.Core.GlobalErrorHandling;
using nCrunch.Core.ProjectItems;
using nCrunch.Core.Settings;
using nCrunch.Core.WorkspaceManagement;
using nCrunch.TestExecution;

namespace nCrunch.Core
{
    [RequiresTypeForSerialization(typeof(FilePath))]
    [RequiresTypeForSerialization(typeof(SnapshotMember))]
    [RequiresTypeForSerialization(typeof(SnapshotComponent))]
    public class Snapshot : ISnapshot, ISelfSerializable
    {
        private IList<SnapshotComponent> _snapshotComponents;
        private List<SnapshotMember> _members;
        /// <summary>
        /// Holds the resolved custom cache directory; null means it has not been resolved yet, and
        /// the SolutionFilePath setter sets it back to null.
        /// </summary>
        private DirectoryPath _storageFilePath;

        private FilePath _solutionFilePath;

        public Snapshot()
        {
            initialise();
        }

        /// <summary>
        /// Deserialize calls this first, so loading into an existing instance replaces the earlier
        /// lists instead of adding to them.
        /// </summary>
        private void initialise()
        {
            _snapshotComponents = new List<SnapshotComponent>();
            _members = new List<SnapshotMember>();
        }

        /// <summary>
        /// Reads in exactly the order Serialize writes: name, solution path, version, components,
        /// then members. A change on one side needs the same change on the other.
        /// </summary>
        public void Deserialize(DeserializationContext context)
        {
            initialise();
            Name = context.Reader.ReadString();
            // Assigning through the property also clears any cached storage directory.
            SolutionFilePath = context.Serializer.Deserialize<FilePath>(context);
            Version = context.Reader.ReadInt32();
            lock (_snapshotComponents)
            {
                foreach (var component in context.Serializer.DeserializeList<SnapshotComponent>(context))
                {
                    _snapshotComponents.Add(component);
                }
            }
            _members.AddRange(context.Serializer.DeserializeList<SnapshotMember>(context));
        }

        public void Serialize(SerializationContext context)
        {
            context.Writer.Write(Name);
            context.Serializer.Serialize(context, SolutionFilePath);
            context.Writer.Write(Version);
            // Copies each list to an array under its lock, so the serializer works on a fixed
            // snapshot while other threads may change the list.
            SnapshotComponent[] snapshotComponents;
            lock (_snapshotComponents)
                snapshotComponents = _snapshotComponents.ToArray();
            context.Serializer.SerializeList(context, snapshotComponents);
            SnapshotMember[] snapshotMembers;
            lock (_members)
                snapshotMembers = _members.ToArray();
            context.Serializer.SerializeList(context, snapshotMembers);
        }

        public IList<SnapshotComponent> SnapshotComponents { get { return _snapshotComponents; } }

        public string Name { get; set; }
        
        public int Version { get; set; }

        public void AddMembers(IList<SnapshotMember> members)
        {
            lock (_members)
                _members.AddRange(members);
        }

        public void ClearMembers()
        {
            lock (_members)
                _members.Clear();
        }

        public IList<SnapshotMember> Members
        {
            get
            {
                return _members;
            }
        }

        public FilePath SolutionFilePath
        {
            get
            {
                return _solutionFilePath;
            }
            set
            {
                _solutionFilePath = value;
                _storageFilePath = null;
            }
        }

        /// <summary>
        /// No solution path gives null. A non-empty custom setting is resolved against the solution
        /// directory and cached. If that throws, a global error is recorded and the default is
        /// used. The default is not cached: it is "_NCrunch_&lt;name&gt;" if that folder exists,
        /// else ".NCrunch_&lt;name&gt;". For App.sln with no setting and no "_NCrunch_App" folder,
        /// the result is ".NCrunch_App" beside the solution.
        /// </summary>
        public DirectoryPath CacheStorageDirectoryPath
        {
            get 
            {
                if (_storageFilePath == null)
                {
                    if (SolutionFilePath == null)
                        return null;
                    var customStorageDirectory = ServiceLocator.Get<CoreSettings>().NCrunchCacheStoragePath.Get();
                    if (!customStorageDirectory.IsEmptyOrNull())
                    {
                        try
                        {
                            _storageFilePath = DirectoryPath.FromAbsoluteOrRelativePath(customStorageDirectory,
                                SolutionFilePath.Directory);
                            return _storageFilePath;
                        }
                        catch
                        {
                            ServiceLocator.Get<GlobalErrorManager>().AddError(new GlobalError("Invalid NCrunch cache storage path", "NCrunch was unable to access the directory '" + SolutionFilePath.Directory + "\\" + customStorageDirectory + "' as specified in the configuration for this solution.  Cache data will instead be stored in the default location", true));
                        }
                    }
                    var defaultStorageDirectoryPath = DirectoryPath.FromDirectory(SolutionFilePath.Directory, "_NCrunch_" + SolutionFilePath.GetExtensionlessFileName());
                    if (defaultStorageDirectoryPath.Exists())
                        return defaultStorageDirectoryPath;
                    return DirectoryPath.FromDirectory(SolutionFilePath.Directory, ".NCrunch_" + SolutionFilePath.GetExtensionlessFileName());
                }
                return _storageFilePath; 
            }
        }

        /// <summary>
        /// A negative MappingId means the component has no id yet, so it gets the lowest unused
        /// one.
        /// </summary>
        public void AddSnapshotComponent(SnapshotComponent component)
        {
            if (component.MappingId < 0)
                component.MappingId = getFirstUnusedId();

            lock (_snapshotComponents)
                _snapshotComponents.Add(component);
        }

        /// <summary>
        /// Sorts the ids and returns the first index whose id is greater than the index. For ids
        /// {0,1,3}, index 2 holds 3, so it returns 2. For {0,1,2} no gap exists, so it returns the
        /// count, 3.
        /// </summary>
        private int getFirstUnusedId()
        {
            var orderedComponents = _snapshotComponents.OrderBy(x => x.MappingId).ToArray();
            for (var ordinalId = 0; ordinalId < _snapshotComponents.Count; ordinalId++)
            {
                if (orderedComponents[ordinalId].MappingId > ordinalId)
                    return ordinalId;
            }
            return _snapshotComponents.Count;
        }

        /// <summary>
        /// Matches on both project file and target framework, so a project built for several
        /// frameworks has one component per framework. Returns null when nothing matches.
        /// </summary>
        public SnapshotComponent GetSnapshotComponent(FilePath projectFilePath, string targetFramework)
        {
            var matchingComponents = _snapshotComponents.FirstOrDefault(x => x.ProjFilePath == projectFilePath && x.TargetFramework == targetFramework);
            if (matchingComponents != null)
                return matchingComponents;
            return null;
        }

        /// <summary>
        /// Scans every member of every component and keeps those whose Id is in the set; the hash
        /// set makes each check a constant-time lookup.
        /// </summary>
        public IList<SnapshotComponentMember> GetMembersForMemberIds(HashSet<MemberId> memberIds)
        {
            var result = new List<SnapshotComponentMember>();

            foreach (var component in SnapshotComponents)
            {
                foreach (var member in component.Members)
                {
                    if (memberIds.Contains(member.Id))
                        result.Add(member);
                }
            }
            return result;
        }

        /// <summary>
        /// Releases the workspace registration of the build output before marking the component
        /// unused and removing it.
        /// </summary>
        public void RemoveSnapshotComponent(SnapshotComponent component)
        {
            if (component.LocalBuildOutput != null)
                ServiceLocator.Get<IWorkspaceManager>().UnregisterUsageOfWorkspace(component.LocalBuildOutput.Workspace);

            component.IsNoLongerInUse = true;

            lock (_snapshotComponents)
                _snapshotComponents.Remove(component);
        }

        /// <summary>
        /// Returns the component itself plus every component that depends on it directly or through
        /// others. For example, if B depends on A and C depends on B, asking for A gives A, B and
        /// C.
        /// </summary>
        public IList<SnapshotComponent> GetFlattenedUpwardsDependencies(SnapshotComponent component)
        {
            var dependencies = new HashSet<SnapshotComponent> {component};
            doGetFlattenedUpwardsDependencies(dependencies, component);
            return dependencies.ToList();
        }

        private void doGetFlattenedUpwardsDependencies(HashSet<SnapshotComponent> dependencies, SnapshotComponent component)
        {
            foreach (var possibleDependent in _snapshotComponents)
            {
                if (possibleDependent.SnapshotComponentDependencies.Any(c => c.Component == component))
                {
                    // Recursing only when Add succeeds means each component is expanded at most
                    // once, which stops endless recursion on circular dependencies.
                    if (dependencies.Add(possibleDependent))
                        doGetFlattenedUpwardsDependencies(dependencies, possibleDependent);
                }
            }
        }
    }
}
