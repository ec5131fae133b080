/*
 * An empty window class that binds DataAwareWindow to GridManagementSynchroniser.
 */
using nCrunch.Client.UI.GridManagement;
using nCrunch.VSAddIn.UI.DataAwareSynchronisation;

namespace nCrunch.VSAddIn.UI.GridManagement
{
    public class DistributedProcessingWindowBase : DataAwareWindow<GridManagementSynchroniser>
    {
    }
}
