/*
 * Gives the maximum number of pooled processes for a pool type, read from core settings on each
 * call.
 */
using System;
using nCrunch.Common;
using nCrunch.Core.Settings;

namespace nCrunch.Core.ProcessManagement
{ 
    public class ProcessPoolSizeCalculator
    {
        public Int32 GetProcessPoolSize(ProcessPoolType poolType)
        {
            switch (poolType)
            {
                case ProcessPoolType.None:
                    // Pool type None keeps nothing.
                    return 0;

                case ProcessPoolType.Compile:
                    return (Int32)ServiceLocator.Get<CoreSettings>().MaxNumberOfProcessingThreads.Get();

                case ProcessPoolType.Test:
                    // For example, 4 processing threads plus a setting of 2 gives 6 test
                    // processes.
                    return GetNumberOfThreadsRequiredForNormalExecution() + (Int32)ServiceLocator.Get<CoreSettings>().MaxTestRunnerProcessesToPool.Get();

                default:
                    // Enum values with no case here throw.
                    throw new Exception("Unknown process pool type");
            }
        }

        public virtual Int32 GetNumberOfThreadsRequiredForNormalExecution()
        {
            return (Int32)ServiceLocator.Get<CoreSettings>().MaxNumberOfProcessingThreads.Get();
        }
    }
}
