/*
 * Tracks frame state for state machine instances that are mid-execution, keyed by the instance
 * object. StartStateMachineExecution registers or replaces an entry,
 * EnterInnerScopeWithinStateMachine and PauseStateMachineExecution update it, and
 * CompleteStateMachineExecution removes it. The lock guards only the dictionary; the
 * ExecutingStateMachine objects it hands out are changed outside the lock.
 */
using System.Collections.Generic;
using System.Diagnostics;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	public class ExecutingStateMachine
	{
		public RdiFilePointer LastPausePosition;
		public uint[] ScopeFrameIndexesByScopeInternalId;
		public long[] FrameStartInLogByScopeInternalId;
		public uint LastExecutedTickCount;
	}

	[DebuggerStepThrough]
	public class RdiStateMachineTracker
	{
		private Dictionary<object, ExecutingStateMachine> _executingMachineByStateMachineInstance = new Dictionary<object, ExecutingStateMachine>();

		/// <summary>
		/// Returns null for an instance that was never started or has already completed.
		/// </summary>
		public ExecutingStateMachine GetExecutingStateMachineInfo(object stateMachineInstance)
		{
			lock (_executingMachineByStateMachineInstance)
			{
				if (_executingMachineByStateMachineInstance.TryGetValue(stateMachineInstance, out var info))
				{
					return info;
				}
			}

			return null;
		}

		/// <summary>
		/// A second start for the same instance replaces its entry, discarding any recorded pause
		/// position and tick count.
		/// </summary>
		public void StartStateMachineExecution(object stateMachineInstance, uint[] scopeFrameIndexesByRelativeScopeTransientId, long[] frameStartInLogByInternalId)
		{
			var stateMachineInfo = new ExecutingStateMachine
			{
				ScopeFrameIndexesByScopeInternalId = scopeFrameIndexesByRelativeScopeTransientId,
				FrameStartInLogByScopeInternalId = frameStartInLogByInternalId
			};

			lock (_executingMachineByStateMachineInstance)
			{
				_executingMachineByStateMachineInstance[stateMachineInstance] = stateMachineInfo;
			}
		}

		/// <summary>
		/// Does nothing for an unknown instance. relativeScopeTransientId indexes the array given
		/// at start and must be below its length, or an IndexOutOfRangeException is thrown.
		/// </summary>
		public void EnterInnerScopeWithinStateMachine(object stateMachineInstance, uint newScopeFrameIndex, uint relativeScopeTransientId)
		{
			ExecutingStateMachine stateMachineInfo;

			lock (_executingMachineByStateMachineInstance)
			{
				if (!_executingMachineByStateMachineInstance.TryGetValue(stateMachineInstance, out stateMachineInfo))
				{
					return;
				}
			}

			stateMachineInfo.ScopeFrameIndexesByScopeInternalId[relativeScopeTransientId] = newScopeFrameIndex;
		}

		/// <summary>
		/// Records where the data log stood and the tick count at the pause; does nothing for an
		/// unknown instance.
		/// </summary>
		public void PauseStateMachineExecution(object stateMachineInstance, RdiFilePointer currentDataLogPosition)
		{
			ExecutingStateMachine stateMachineInfo;

			lock (_executingMachineByStateMachineInstance)
			{
				if (!_executingMachineByStateMachineInstance.TryGetValue(stateMachineInstance, out stateMachineInfo))
				{
					return;
				}
			}

			stateMachineInfo.LastPausePosition = currentDataLogPosition;
			stateMachineInfo.LastExecutedTickCount = Win32.GetTickCount();
		}

		public void CompleteStateMachineExecution(object stateMachineInstance)
		{
			lock (_executingMachineByStateMachineInstance)
			{
				_executingMachineByStateMachineInstance.Remove(stateMachineInstance);
			}
		}
	}
}
