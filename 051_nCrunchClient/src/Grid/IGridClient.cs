/*
 * Gives the client's view of the grid. Snapshot changes (referenced assembly updates, component
 * member updates, added and removed components) are passed on with the snapshot version they
 * belong to. Queries cover tasks in progress, total capacity and node count, nodes listed as all,
 * active or recently disconnected, lookup by address, whether a node can run a given test, whether
 * an address is enabled, whether local processing is allowed, and whether connections are still in
 * progress.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.ProjectItems;
using nCrunch.Core.Processing;

namespace nCrunch.Client.Grid
{
    public interface IGridClient
    {
        void SynchroniseReferencedAssemblyUpdate(FilePath referenceFilePath, int snapshotVersion, Hash hash);
        void SynchroniseComponentMemberUpdate(SnapshotComponentMember member, int snapshotVersion);
        int GetNumberOfGridTasksInProgress();
        int GetTotalGridCapacity();
        int GetTotalNodeCount();
        void AddComponent(SnapshotComponent newComponent, int snapshotVersion);
        void RemoveComponent(ComponentUniqueName uniqueName, int snapshotVersion);
        IList<ClientNode> GetNodes();
        IList<ClientNode> GetActiveNodes();
        IList<ClientNode> GetRecentlyDisconnectedNodes();
        IList<GridNodeId> GetActiveGridNodeIds();
        ClientNode GetNodeByAddress(GridAddress nodeAddress);
        bool CheckTestCanBeExecutedByNode(GridNodeId nodeId, Model.ModelTest test);
        bool IsGridAddressEnabled(GridAddress nodeAddress);
        bool IsLocalProcessingAllowed();
        bool ConnectionsAreInProgress();
    }
}
