/*
 * Event carrying the grid address of a selected node; its summary is the address text, or "(null)"
 * when no address was given.
 */
namespace nCrunch.Client.UI.GridManagement;

using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;

public class GridManagementNodeSelectedEvent : SharedEvent
{
    public GridManagementNodeSelectedEvent(GridAddress nodeAddress) {
        NodeAddress = nodeAddress;
    }

    public GridAddress NodeAddress { get; private set; }

    protected override string GetEventSummary() {
        return NodeAddress == null ? "(null)" : NodeAddress.ToString();
    }
}
