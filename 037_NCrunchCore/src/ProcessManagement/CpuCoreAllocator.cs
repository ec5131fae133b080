using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using nCrunch.Common;
using nCrunch.Compiler.CapacityAllocation;
using nCrunch.Core.Settings;

namespace nCrunch.Core.ProcessManagement
{
    /// <summary>
    /// Hands out CPU cores to tasks when NCrunch controls the cores used for test execution; the
    /// machine's logical cores then form one lane. Without core control there are no lanes and
    /// threads get no cores. The cores given to a thread are remembered per thread, so processes
    /// it starts can be given the same cores.
    /// </summary>
    public class CpuCoreAllocator : ICoreCapacityDeallocator
    {
        [ThreadStatic]
        private static int[] _coresAllocatedToCurrentThread;

        public CpuCoreAllocator()
        {
            var settings = ServiceLocator.TryGet<CoreSettings>();
            if (settings != null && settings.ControlCoresUsedForTestExecution.Get())
                Lanes = new[] { new CpuCoreAllocationLane(0, Enumerable.Range(0, Math.Max(1, EnvironmentHelper.LogicalProcessorCount)).ToArray()) };
        }

        /// <summary>
        /// Registers an allocator for this process unless one is registered already; true when it controls cores.
        /// </summary>
        public static bool TryRegisterForCoreControl()
        {
            if (!ServiceLocator.Instance.Contains<CpuCoreAllocator>())
                ServiceLocator.Instance.AddInstance(new CpuCoreAllocator());
            return ServiceLocator.Get<CpuCoreAllocator>().Lanes != null;
        }

        public static int[] CoresAllocatedToCurrentThread => _coresAllocatedToCurrentThread;

        /// <summary>
        /// Null when cores are not controlled.
        /// </summary>
        public CpuCoreAllocationLane[] Lanes { get; }

        public int GetTotalProcessingThreads()
        {
            if (Lanes == null)
                return (int)ServiceLocator.Get<CoreSettings>().MaxNumberOfProcessingThreads.Get();

            return Lanes.Sum(l => l.MaxNumberOfProcessingThreads);
        }

        public CpuCoreAllocationLane GetLaneWithCore(int core)
        {
            return Lanes?.FirstOrDefault(l => l.Cores.Contains(core));
        }

        public void AllocateCoresToCurrentThread(int[] cores)
        {
            _coresAllocatedToCurrentThread = cores;
        }

        public void ReleaseCoresFromCurrentThread()
        {
            _coresAllocatedToCurrentThread = null;
        }

        /// <summary>
        /// Gives cores taken with CpuCoreAllocationLane.AllocateCores back to their lanes.
        /// </summary>
        public void ReleaseCores(int[] cores)
        {
            if (cores == null)
                return;

            foreach (var core in cores)
            {
                var lane = GetLaneWithCore(core);
                if (lane == null)
                    continue;

                lane.Lock();
                try
                {
                    lane.ReleaseCore(core);
                }
                finally
                {
                    lane.Unlock();
                }
            }
        }
    }

    /// <summary>
    /// A set of cores that run tasks side by side. Callers hold the lane's lock while they read
    /// and take its free cores.
    /// </summary>
    public class CpuCoreAllocationLane
    {
        private readonly object _lockHandle = new object();
        private readonly HashSet<int> _freeCores;

        public CpuCoreAllocationLane(int id, int[] cores)
        {
            Id = id;
            Cores = cores;
            _freeCores = new HashSet<int>(cores);
        }

        public int Id { get; }

        public int[] Cores { get; }

        public int MaxNumberOfProcessingThreads => Cores.Length;

        public int AvailableThreads => _freeCores.Count;

        public void Lock()
        {
            Monitor.Enter(_lockHandle);
        }

        public void Unlock()
        {
            Monitor.Exit(_lockHandle);
        }

        /// <summary>
        /// Takes up to the given number of free cores, lowest first.
        /// </summary>
        public int[] AllocateCores(int numberOfCores)
        {
            var cores = _freeCores.OrderBy(c => c).Take(numberOfCores).ToArray();
            foreach (var core in cores)
                _freeCores.Remove(core);
            return cores;
        }

        public void ReleaseCore(int core)
        {
            _freeCores.Add(core);
        }
    }
}
