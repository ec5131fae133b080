/*
 * Keeps idle external processes for reuse, grouped by pool type and then by ProcessSignature.
 * Every operation on the groups and counts runs under one lock. Each pooled process gets an
 * increasing PoolId. When a type's count reaches its size from ProcessPoolSizeCalculator, the
 * process with the lowest PoolId is evicted and terminated. Shutdown drains the pool for good, a
 * change to the max-test-runner setting clears it, and system disable forgets the pooled processes
 * without terminating them here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Common.Settings;
using nCrunch.Core.Events;
using nCrunch.Core.Settings;

namespace nCrunch.Core.ProcessManagement
{
    public class ProcessPool : IProcessPool
    {
        private readonly object _lockHandle = new object();
        /// <summary>
        /// One dictionary per pool type, indexed by the enum value cast to int; this needs the enum
        /// values to run from 0 to one less than the count of names.
        /// </summary>
        private readonly IDictionary<ProcessSignature, IList<ExternalProcess>>[] _processesByTypeBySignature;
        private readonly IExternalProcessManager _processManager;

        /// <summary>
        /// Increases with every put, so a lower PoolId marks an older pooled process.
        /// </summary>
        private int _nextPoolId;
        private int[] _currentPoolSizeByType = new int[Enum.GetNames(typeof(ProcessPoolType)).Length];
        /// <summary>
        /// Set by Drain and never reset here; after it is set, processes passed to PutProcessInPool
        /// are terminated instead of stored.
        /// </summary>
        private bool _isDrained;
        private readonly ProcessPoolSizeCalculator _poolSizeCalculator;

        public ProcessPool()
        {
            _processManager = ServiceLocator.Get<IExternalProcessManager>();
            _poolSizeCalculator = ServiceLocator.Get<ProcessPoolSizeCalculator>();

            _processesByTypeBySignature = new IDictionary<ProcessSignature, IList<ExternalProcess>>[Enum.GetNames(typeof(ProcessPoolType)).Length];
            for (int i = 0; i < _processesByTypeBySignature.Length; i++)
            {
                _processesByTypeBySignature[i] = new Dictionary<ProcessSignature, IList<ExternalProcess>>();
            }

            EventRouter.SubscribeTo<ShuttingDownEvent>(shutdownEvent => Drain());
            EventRouter.SubscribeTo<SystemDisabledEvent>(systemDisabled);
            EventRouter.SubscribeTo<SettingValueChangedEvent>(e => clear(), default(EventSubscriptionThread), ServiceLocator.Get<CoreSettings>().MaxTestRunnerProcessesToPool.Id);
        }

        private void systemDisabled(SystemDisabledEvent e)
        {
            lock (_lockHandle)
            {
                // Only drops references and counts; unlike clear, it terminates nothing.
                _processesByTypeBySignature.Do(dictionary => dictionary.Clear());
                _currentPoolSizeByType = new int[Enum.GetNames(typeof(ProcessPoolType)).Length];
            }
        }

        public ExternalProcess PullProcessFromPool(ProcessSignature signature, ProcessPoolType type)
        {
            var process = doPullProcessFromPool(signature, type);
            if (process != null)
                Logger.LogLine("Returning process {0} from pool with signature: {1}", getProcessId(process), process.Signature);
            return process;
        }

        private ExternalProcess doPullProcessFromPool(ProcessSignature signature, ProcessPoolType type)
        {
            lock (_lockHandle)
            {
                // A signature with no entry gives null; empty lists never stay in the dictionary,
                // so a present entry always has a process.
                if (!_processesByTypeBySignature[(Int32)type].TryGetValue(signature, out var processes))
                {
                    Logger.LogLine("Process could not be found in pool with signature matching: " + signature);
                    return null;
                }
                
                // Lists only grow by Add, so the first entry is the oldest for this signature.
                var result = processes.First();
                processes.Remove(result);

                // The empty list is removed so that the Count check in
                // removeOldestProcessFromPoolOfType only sees signatures that still hold
                // processes.
                if (processes.Count == 0)
                    _processesByTypeBySignature[(Int32)type].Remove(signature);

                _currentPoolSizeByType[(Int32)type]--;

                return result;
            }
        }

        private static String getProcessId(ExternalProcess process)
        {
            if (process.IdentifiedProcess != null)
                return process.IdentifiedProcess.Id.ToString();

            return process.ExternalProcessId;
        }

        public void PutProcessInPool(ExternalProcess process, ProcessPoolType type)
        {
            lock (_lockHandle)
            {
                if (_isDrained)
                {
                    _processManager.TerminateProcess(process);
                    return;
                }

                Logger.LogLine("Storing process {0} in pool", getProcessId(process));

                // For example, with a size of 4 and 4 pooled, the oldest is evicted (3 left) and
                // then this process is added (4 again).
                if (_currentPoolSizeByType[(Int32)type] >= _poolSizeCalculator.GetProcessPoolSize(type))
                    removeOldestProcessFromPoolOfType(type);

                process.PoolId = _nextPoolId;
                _nextPoolId++;

                if (!_processesByTypeBySignature[(Int32)type].TryGetValue(process.Signature, out var processes))
                {
                    processes = new List<ExternalProcess>();
                    _processesByTypeBySignature[(Int32)type].Add(process.Signature, processes);
                }

                processes.Add(process);

                _currentPoolSizeByType[(Int32)type]++;
            }
        }

        private void removeOldestProcessFromPoolOfType(ProcessPoolType type)
        {
            if (_processesByTypeBySignature[(Int32)type].Count > 0)
            {
                // Finds the lowest PoolId across every signature of this type. Pulling by that
                // signature takes the first of its list, which is that same process. The pull
                // re-enters _lockHandle, which Monitor allows on the same thread.
                var fullSignature = _processesByTypeBySignature[(Int32)type].Values.SelectMany(list => list).OrderBy(process => process.PoolId).First().Signature;
                var process = doPullProcessFromPool(fullSignature, type);
                Logger.LogLine("Removing old process {0} from pool", getProcessId(process));
                _processManager.TerminateProcess(process);
            }
        }

        public void Drain()
        {
            lock (_lockHandle)
            {
                Logger.LogLine("Draining ProcessPool");
                clear();
                _isDrained = true;
            }
        }

        public void ClearProcesses(ProcessPoolType processPoolType)
        {
            lock (_lockHandle)
            {
                Logger.LogLine("Clearing ProcessPool of all processes of type: " + processPoolType);
                // Unlike systemDisabled, this terminates each pooled process of the type before
                // forgetting them.
                _processesByTypeBySignature[(Int32)processPoolType].SelectMany(pair => pair.Value).Do(_processManager.TerminateProcess);
                _processesByTypeBySignature[(Int32)processPoolType].Clear();
                _currentPoolSizeByType[(Int32)processPoolType] = 0;
            }
        }

        private void clear()
        {
            lock (_lockHandle)
            {
                Logger.LogLine("Clearing ProcessPool of all processes");
                // Terminates every pooled process of every type, then resets all lists and counts.
                // Drain and the setting-change subscription both reach this.
                _processesByTypeBySignature.SelectMany(dictionary => dictionary.Values).SelectMany(list => list).Do(_processManager.TerminateProcess);
                _processesByTypeBySignature.Do(dictionary => dictionary.Clear());
                _currentPoolSizeByType = new int[Enum.GetNames(typeof(ProcessPoolType)).Length];
            }
        }
    }
}
