/*
 * Declares the client's contract with a grid of processing nodes. It pushes component additions,
 * removals and updates to referenced assemblies and component members, each tagged with a snapshot
 * version. It also reports on nodes, task load and capacity, and whether a test may run on a node
 * or locally.
 */
using System.Collections.Generic;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.ProjectItems;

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

        /// <summary>
        /// Takes a node and a test together, so a test can be accepted by one node and refused by
        /// another.
        /// </summary>
        bool CheckTestCanBeExecutedByNode(GridNodeId nodeId, ModelTest test);
        bool IsGridAddressEnabled(GridAddress nodeAddress);

        bool IsLocalProcessingAllowed();

        bool ConnectionsAreInProgress();
    }
}
