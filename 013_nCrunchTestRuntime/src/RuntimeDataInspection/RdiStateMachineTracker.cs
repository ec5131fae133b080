/*
 * Tracks running state machine instances by object, so scope frame indexes and pause points can be
 * looked up while an instance is suspended and resumed. A caller starts an instance, then enters
 * scopes and pauses it any number of times, and finally completes it, which drops the entry. Only
 * the dictionary is locked; the per-instance fields are changed after the lock is released.
 */
using System.Collections.Generic;
using System.Diagnostics;
using nCrunch.TestRuntime.RuntimeDataInspection.Records;

namespace nCrunch.TestRuntime.RuntimeDataInspection
{
    [DebuggerStepThrough]
    public class RdiStateMachineTracker
    {
        private Dictionary<object, ExecutingStateMachine> _executingMachineByStateMachineInstance = new Dictionary<object, ExecutingStateMachine>();

        /// <summary>
        /// Returns null for an instance that was never started or was already completed.
        /// </summary>
        public ExecutingStateMachine GetExecutingStateMachineInfo(object stateMachineInstance)
        {
            lock (_executingMachineByStateMachineInstance)
            {
                ExecutingStateMachine machineInfo;
                if (_executingMachineByStateMachineInstance.TryGetValue(stateMachineInstance, out machineInfo))
                    return machineInfo;
            }
            return null;
        }

        /// <summary>
        /// The arrays are stored by reference, so later scope entries write into the caller's
        /// arrays; starting the same instance again replaces its previous record.
        /// </summary>
        public void StartStateMachineExecution(object stateMachineInstance, uint[] scopeFrameIndexesByRelativeScopeTransientId, long[] frameStartInLogByInternalId)
        {
            var machineExecution = new ExecutingStateMachine {ScopeFrameIndexesByScopeInternalId = scopeFrameIndexesByRelativeScopeTransientId, FrameStartInLogByScopeInternalId = frameStartInLogByInternalId};
            lock (_executingMachineByStateMachineInstance)
                _executingMachineByStateMachineInstance[stateMachineInstance] = machineExecution;
        }

        /// <summary>
        /// Unknown instances are silently ignored; relativeScopeTransientId must be a valid index
        /// into the array passed at start.
        /// </summary>
        public void EnterInnerScopeWithinStateMachine(object stateMachineInstance, uint newScopeFrameIndex, uint relativeScopeTransientId)
        {
            ExecutingStateMachine machineInfo;
            lock (_executingMachineByStateMachineInstance)
            {
                if (!_executingMachineByStateMachineInstance.TryGetValue(stateMachineInstance, out machineInfo))
                    return;
            }
            machineInfo.ScopeFrameIndexesByScopeInternalId[relativeScopeTransientId] = newScopeFrameIndex;
        }

        /// <summary>
        /// Records where the data log stood and the tick count when the instance paused; unknown
        /// instances are ignored.
        /// </summary>
        public void PauseStateMachineExecution(object stateMachineInstance, RdiFilePointer currentDataLogPosition)
        {
            ExecutingStateMachine machineInfo;
            lock (_executingMachineByStateMachineInstance)
            {
                if (!_executingMachineByStateMachineInstance.TryGetValue(stateMachineInstance, out machineInfo))
                    return;
            }
            machineInfo.LastPausePosition = currentDataLogPosition;
            machineInfo.LastExecutedTickCount = Win32.GetTickCount();
        }

        public void CompleteStateMachineExecution(object stateMachineInstance)
        {
            lock (_executingMachineByStateMachineInstance)
                _executingMachineByStateMachineInstance.Remove(stateMachineInstance);
        }
    }
}
