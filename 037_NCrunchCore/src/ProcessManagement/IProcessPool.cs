/*
 * Pools external processes by pool type: pull one matching a signature, put one back, drain the
 * pool, or clear one pool type.
 */
namespace nCrunch.Core.ProcessManagement
{
    public interface IProcessPool
    {
        ExternalProcess PullProcessFromPool(ProcessSignature signature, ProcessPoolType type);
        void PutProcessInPool(ExternalProcess process, ProcessPoolType type);
        void Drain();
        void ClearProcesses(ProcessPoolType processPoolType);
    }
}
