using nCrunch.Client.Grid;
using nCrunch.Common;
using nCrunch.Core.ProcessManagement;

namespace nCrunch.Client
{
    /// <summary>
    /// While local processing is switched off for the grid, this machine runs no tasks of its own,
    /// so no test processes are kept for normal execution.
    /// </summary>
    public class ClientSideProcessPoolSizeCalculator : ProcessPoolSizeCalculator
    {
        public override int GetNumberOfThreadsRequiredForNormalExecution()
        {
            var gridClient = ServiceLocator.TryGet<IGridClient>();
            if (gridClient != null && !gridClient.IsLocalProcessingAllowed())
                return 0;

            return base.GetNumberOfThreadsRequiredForNormalExecution();
        }
    }
}
