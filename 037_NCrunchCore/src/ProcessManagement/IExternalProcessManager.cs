/*
 * Manages external processes loaded for grid clients. It loads processes from parameters, releases
 * them by pool type, and terminates one process, all processes, or those of a client. It also
 * lists active process ids and processes by tag.
 */
using System.Collections.Generic;
using nCrunch.Core.Grid;

namespace nCrunch.Core.ProcessManagement
{
    public interface IExternalProcessManager
    {
        ExternalProcess LoadExternalProcess(ProcessLoadParameters parameters, GridClientId client);
        /// <summary>
        /// Unlike TerminateProcess, this takes a ProcessPoolType alongside the process.
        /// </summary>
        void StopUsingProcess(ExternalProcess process, ProcessPoolType processType);
        void TerminateProcess(ExternalProcess process);
        void TerminateAllProcesses();
        IList<int> GetActiveProcessIds();
        void TerminateProcessesUsedByClient(GridClientId gridClientId);
        IList<ExternalProcess> GetProcessesWithTag(string tag);
    }
}
