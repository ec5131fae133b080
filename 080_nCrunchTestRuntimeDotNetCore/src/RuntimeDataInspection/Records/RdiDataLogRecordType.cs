/*
 * A byte enum of log record kinds; the shown Write methods pack it first, using RecordTypeBitCount
 * bits.
 */
namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records
{
	public enum RdiDataLogRecordType : byte
	{
		Empty,
		OuterScopeEntry,
		InnerScopeEntry,
		OuterScopeExit,
		DataPoint,
		ScopeDataLimitExceeded,
		ControlFlowLine,
		StateMachinePaused,
		StateMachineResumed,
		Diagnostic,
	}
}
