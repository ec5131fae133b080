/*
 * Entry points that instrumented code calls record scope entries and exits, async pauses and
 * resumes, diagnostics, timed lines and method calls into the current session's data log, and link
 * each logged scope frame into per-scope chains in the separate index-chain log. Each logging
 * entry point takes the session through tryBeginLogging, which also sets this thread's re-entrancy
 * flag, does its work inside try, and clears the flag in finally. Each record is sized with the
 * session's field limits, allocated in a log, bit-packed in place and then committed. When a log
 * has no room the record is dropped, and the caller gets 0 or a default position. StartListening
 * must come before any logging, and StopListening keeps the writer position so a later session can
 * carry on from it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	/// <summary>
	/// Receives the calls that RDI instrumentation puts into user code and writes them to the logs
	/// of the current session. With no session listening every call does nothing, and the
	/// WithReturn variants hand their value straight back. A call made while this thread is already
	/// logging (a ToString that runs instrumented code) is not logged.
	/// </summary>
	[DebuggerStepThrough]
	public static unsafe partial class RdiEventListener
	{
		/// <summary>
		/// Serialises index-chain writes so that reading a scope's LastEnteredFrame or
		/// LastExitedFrame and replacing it with the new record's position happen as one step;
		/// otherwise two threads could link to the same predecessor and a frame would fall out of
		/// the chain.
		/// </summary>
		private static readonly object _indexChainLock = new object();
		/// <summary>
		/// Volatile so other threads see a new or cleared session at once; each call reads it into
		/// a local only once.
		/// </summary>
		private static volatile RdiSession _session;
		private static RdiRuntimeDataCapturerSet _dataCapturers;
		/// <summary>
		/// Holds the position passed to StartListening or reached at StopListening, and
		/// WriterPosition reports it while no session is active.
		/// </summary>
		private static RdiWriterPosition _writerPosition = RdiWriterPosition.Default;

		/// <summary>
		/// Together with _interprocessThreadId, caches this thread's id for one session; a
		/// different session makes getInterprocessThreadId allocate a new id.
		/// </summary>
		[ThreadStatic] private static RdiSession _threadSession;
		[ThreadStatic] private static int _interprocessThreadId;
		/// <summary>
		/// Per thread, so a logging call that runs instrumented code on this thread is skipped,
		/// while other threads go on logging.
		/// </summary>
		[ThreadStatic] private static bool _isLogging;
		/// <summary>
		/// Set by NCrunchLogMethodCall and taken, then cleared, by this thread's next outer scope
		/// entry; inner scope entries leave it in place, and with no preceding call the default
		/// record is written.
		/// </summary>
		[ThreadStatic] private static RdiScopeCallerIdRecord _pendingCaller;

		/// <summary>
		/// The live session's position while listening, otherwise the saved one.
		/// </summary>
		public static RdiWriterPosition WriterPosition => _session?.WriterPosition ?? _writerPosition;

		public static void StartListening(string logDirectory, string sessionId, RdiRuntimeConfig runtimeConfig, Dictionary<string, string> settingOverrides, RdiWriterPosition writerPosition, RdiRuntimeDataCapturerSet dataCapturers, IRdiTypeHandlingStrategyProvider typeHandlingStrategyProvider)
		{
			// Closes any running session first, so its logs are closed before the new one replaces
			// it; the saved position is then overwritten by writerPosition.
			StopListening();

			var storageState = new RdiStorageState(runtimeConfig.StorageStateRootPath);
			storageState.SetEnvironmentVariable();

			_dataCapturers = dataCapturers;
			_writerPosition = writerPosition;
			// Assigned last, so instrumented calls only see the session once the capturers and
			// position are in place.
			_session = new RdiSession(sessionId, settingOverrides, logDirectory, runtimeConfig, storageState, writerPosition, typeHandlingStrategyProvider);
		}

		/// <summary>
		/// Keeps the position the logs reached, so the next run of the test carries on from there.
		/// </summary>
		public static void StopListening()
		{
			var session = _session;
			if (session == null)
				return;

			// Cleared before the logs are closed, so later calls find no session and do nothing.
			_session = null;
			_writerPosition = session.WriterPosition;
			session.CloseLogs();
		}

		/// <summary>
		/// The frame index that comes back (0 when nothing was logged) and frameStartInLog are
		/// meant to be passed back to NCrunchLogOuterScopeExit; when logging is skipped,
		/// frameStartInLog is left untouched.
		/// </summary>
		public static uint NCrunchLogOuterScopeEntry(int componentMappingId, uint scopeTransientId, ref long frameStartInLog)
		{
			RdiSession session;
			if (!tryBeginLogging(out session))
				return 0;

			try
			{
				RdiFilePointer frameStart;
				// For an outer entry this also writes the pending caller record into the same data
				// log record.
				var scopeFrameIndex = logScopeEntry(session, componentMappingId, scopeTransientId, RdiDataLogRecordType.OuterScopeEntry, out frameStart);
				frameStartInLog = frameStart.ToInt64();
				return scopeFrameIndex;
			}
			finally
			{
				_isLogging = false;
			}
		}

		/// <summary>
		/// Unlike an outer entry, this leaves _pendingCaller in place and gives back only the frame
		/// index.
		/// </summary>
		public static uint NCrunchLogInnerScopeEntry(int componentMappingId, uint scopeTransientId, uint outerScopeTransientId, uint parentScopeFrameIndex)
		{
			RdiSession session;
			if (!tryBeginLogging(out session))
				return 0;

			try
			{
				RdiFilePointer frameStart;
				return logScopeEntry(session, componentMappingId, scopeTransientId, RdiDataLogRecordType.InnerScopeEntry, out frameStart);
			}
			finally
			{
				_isLogging = false;
			}
		}

		public static void NCrunchLogOuterScopeExit(int componentMappingId, uint scopeTransientId, uint scopeFrameIndex, long frameStartInLog)
		{
			RdiSession session;
			if (!tryBeginLogging(out session))
				return;

			try
			{
				// logOuterScopeExit writes nothing for frame index 0, so an entry that was not
				// logged gets no exit record.
				logOuterScopeExit(session, componentMappingId, scopeTransientId, scopeFrameIndex, RdiFilePointer.FromInt64(frameStartInLog));
			}
			finally
			{
				_isLogging = false;
			}
		}

		/// <summary>
		/// The first call for a state machine enters its outer scope; a later call (after an await)
		/// resumes it. Either way the frame indexes and starts of all its scopes come back, one per
		/// scope internal id, with the outer scope at 0.
		/// </summary>
		public static uint[] NCrunchLogStateMachineEntry(object stateMachine, int componentMappingId, uint scopeTransientId, ref long[] frameStartInLogByScope, uint scopeCount)
		{
			RdiSession session;
			if (!tryBeginLogging(out session))
			{
				// Zeroed arrays of scopeCount elements keep the caller's indexing by scope
				// internal id valid even when nothing is logged.
				frameStartInLogByScope = new long[scopeCount];
				return new uint[scopeCount];
			}

			try
			{
				var executingMachine = session.StateMachineTracker.GetExecutingStateMachineInfo(stateMachine);
				// Non-null means the tracker already holds this machine, so the call is a resume
				// rather than a first entry.
				if (executingMachine != null)
				{
					var outerScopeFrameIndex = executingMachine.ScopeFrameIndexesByScopeInternalId[0];
					// Ticks since the machine last ran; for example, last run at 1000 and now at
					// 1250 gives 250.
					var pauseTime = Win32.GetTickCount() - executingMachine.LastExecutedTickCount;
					writeDataLogRecord(session, new RdiStateMachineResumedRecord(getInterprocessThreadId(session), componentMappingId, scopeTransientId, outerScopeFrameIndex, executingMachine.LastPausePosition, pauseTime));
					frameStartInLogByScope = executingMachine.FrameStartInLogByScopeInternalId;
					return executingMachine.ScopeFrameIndexesByScopeInternalId;
				}

				// On a first entry only slot 0, the outer scope, is filled; the slots for inner
				// scopes start at 0.
				var scopeFrameIndexes = new uint[scopeCount];
				frameStartInLogByScope = new long[scopeCount];

				RdiFilePointer frameStart;
				scopeFrameIndexes[0] = logScopeEntry(session, componentMappingId, scopeTransientId, RdiDataLogRecordType.OuterScopeEntry, out frameStart);
				frameStartInLogByScope[0] = frameStart.ToInt64();

				// Registering the arrays is what lets a later call for the same machine take the
				// resume path above.
				session.StateMachineTracker.StartStateMachineExecution(stateMachine, scopeFrameIndexes, frameStartInLogByScope);
				return scopeFrameIndexes;
			}
			finally
			{
				_isLogging = false;
			}
		}

		public static uint NCrunchLogStateMachineInnerScopeEntry(object stateMachine, int componentMappingId, uint scopeTransientId, uint outerScopeTransientId, uint parentScopeFrameIndex)
		{
			RdiSession session;
			if (!tryBeginLogging(out session))
				return 0;

			try
			{
				RdiFilePointer frameStart;
				var scopeFrameIndex = logScopeEntry(session, componentMappingId, scopeTransientId, RdiDataLogRecordType.InnerScopeEntry, out frameStart);
				var executingMachine = session.StateMachineTracker.GetExecutingStateMachineInfo(stateMachine);
				// The scope's position within the machine, for example inner 13 under outer 10
				// gives 3; an id below the outer one wraps to a large uint and fails the length
				// check, so it is not recorded.
				var relativeScopeTransientId = scopeTransientId - outerScopeTransientId;
				if (executingMachine != null && relativeScopeTransientId < executingMachine.ScopeFrameIndexesByScopeInternalId.Length)
					session.StateMachineTracker.EnterInnerScopeWithinStateMachine(stateMachine, scopeFrameIndex, relativeScopeTransientId);
				return scopeFrameIndex;
			}
			finally
			{
				_isLogging = false;
			}
		}

		/// <summary>
		/// The state machine gives up its thread at an await.
		/// </summary>
		public static void NCrunchLogStateMachineExit(object stateMachine, int componentMappingId, uint outerScopeTransientId, uint outerScopeFrameIndex)
		{
			RdiSession session;
			if (!tryBeginLogging(out session))
				return;

			try
			{
				// The paused record's position goes to the tracker, and the resume path writes it
				// into the resumed record as LastPausePosition.
				var position = writeDataLogRecord(session, new RdiStateMachinePausedRecord(getInterprocessThreadId(session), componentMappingId, outerScopeTransientId, outerScopeFrameIndex));
				session.StateMachineTracker.PauseStateMachineExecution(stateMachine, position);
			}
			finally
			{
				_isLogging = false;
			}
		}

		public static void NCrunchLogStateMachineCompletion(object stateMachine, int componentMappingId, uint outerScopeTransientId, uint outerScopeFrameIndex, long outerFrameStartInLog)
		{
			RdiSession session;
			if (!tryBeginLogging(out session))
				return;

			try
			{
				// The exit record is written first, and then the tracker is told the machine has
				// finished.
				logOuterScopeExit(session, componentMappingId, outerScopeTransientId, outerScopeFrameIndex, RdiFilePointer.FromInt64(outerFrameStartInLog));
				session.StateMachineTracker.CompleteStateMachineExecution(stateMachine);
			}
			finally
			{
				_isLogging = false;
			}
		}

		/// <summary>
		/// A runtime async method pausing at an await; the returned position is handed back to
		/// NCrunchLogRuntimeAsyncResume.
		/// </summary>
		public static long NCrunchLogRuntimeAsyncPause(int componentMappingId, uint outerScopeTransientId, uint outerScopeFrameIndex)
		{
			RdiSession session;
			if (!tryBeginLogging(out session))
				return 0;

			try
			{
				// The caller keeps this value and passes it to NCrunchLogRuntimeAsyncResume; it is
				// 0 when logging is skipped.
				return writeDataLogRecord(session, new RdiStateMachinePausedRecord(getInterprocessThreadId(session), componentMappingId, outerScopeTransientId, outerScopeFrameIndex)).ToInt64();
			}
			finally
			{
				_isLogging = false;
			}
		}

		public static void NCrunchLogRuntimeAsyncResume(int componentMappingId, uint outerScopeTransientId, uint outerScopeFrameIndex, long pausePosition)
		{
			RdiSession session;
			if (!tryBeginLogging(out session))
				return;

			try
			{
				// This path has no tracker entry holding a pause time, so 0 is written.
				writeDataLogRecord(session, new RdiStateMachineResumedRecord(getInterprocessThreadId(session), componentMappingId, outerScopeTransientId, outerScopeFrameIndex, RdiFilePointer.FromInt64(pausePosition), 0));
			}
			finally
			{
				_isLogging = false;
			}
		}

		public static void NCrunchLogDiagnostic(int componentMappingId, uint scopeTransientId, uint scopeFrameIndex, uint diagnosticValue)
		{
			RdiSession session;
			if (!tryBeginLogging(out session))
				return;

			try
			{
				writeDataLogRecord(session, new RdiDiagnosticRecord(getInterprocessThreadId(session), componentMappingId, scopeTransientId, scopeFrameIndex, diagnosticValue));
			}
			finally
			{
				_isLogging = false;
			}
		}

		/// <summary>
		/// Called by TestCoverageEventListener when a timed line of an RDI-instrumented method ends.
		/// </summary>
		public static void LogControlFlowLine(uint executionTime, int coverageMarkerIndex, int componentMappingId, uint outerScopeTransientId, uint scopeTransientId)
		{
			RdiSession session;
			if (!tryBeginLogging(out session))
				return;

			try
			{
				// Enablement is checked on the outer scope (the method), while the record carries
				// the inner scope's id.
				var scope = session.GetScopeTableEntry(componentMappingId, outerScopeTransientId);
				if (scope != null && scope->EnableRdi)
					writeDataLogRecord(session, new RdiControlFlowLineRecord(getInterprocessThreadId(session), componentMappingId, coverageMarkerIndex, scopeTransientId, executionTime));
			}
			finally
			{
				_isLogging = false;
			}
		}

		/// <summary>
		/// Logs the caller's frame index as the value of the call's data point, and keeps the call
		/// as the caller of the next outer scope this thread enters.
		/// </summary>
		public static void NCrunchLogMethodCall(int componentMappingId, uint dataPointTransientId, uint scopeFrameIndex)
		{
			RdiSession session;
			if (!tryBeginLogging(out session))
				return;

			try
			{
				// Stored before the data point is logged, so the next outer scope entry on this
				// thread names this call as its caller.
				_pendingCaller = new RdiScopeCallerIdRecord(componentMappingId, dataPointTransientId, scopeFrameIndex);
				// Copied to a local so its address can be taken; 4 is the byte size of the uint.
				var value = scopeFrameIndex;
				logDataPoint(session, componentMappingId, dataPointTransientId, (byte*)&value, 4);
			}
			finally
			{
				_isLogging = false;
			}
		}

		/// <summary>
		/// Returns false both when no session exists and when this thread is already logging; after
		/// a true result the caller must clear _isLogging, or this thread would never log again.
		/// </summary>
		private static bool tryBeginLogging(out RdiSession session)
		{
			session = _session;
			if (session == null || _isLogging)
				return false;

			_isLogging = true;
			return true;
		}

		private static int getInterprocessThreadId(RdiSession session)
		{
			// Ids are allocated lazily, on a thread's first logged record in each session.
			if (_threadSession != session)
			{
				_threadSession = session;
				_interprocessThreadId = session.AllocateInterprocessThreadId();
			}
			return _interprocessThreadId;
		}

		/// <summary>
		/// Returns the new frame's index (1 for a scope's first frame) and where its entry record
		/// lies, and links the frame into the scope's chain of entered frames. A disabled or
		/// unknown scope is not logged and gets index 0.
		/// </summary>
		private static uint logScopeEntry(RdiSession session, int componentMappingId, uint scopeTransientId, RdiDataLogRecordType recordType, out RdiFilePointer frameStart)
		{
			// Callers get the default frame start whenever the entry is not written.
			frameStart = default(RdiFilePointer);
			var scope = session.GetScopeTableEntry(componentMappingId, scopeTransientId);
			if (scope == null || !scope->EnableRdi)
				return 0;

			// FrameCount is incremented atomically through an int view, so concurrent frames get
			// distinct indexes; a count of 4 gives this frame 5.
			var scopeFrameIndex = (uint)Interlocked.Increment(ref *(int*)&scope->FrameCount);
			var threadId = getInterprocessThreadId(session);
			// An entry record carries a default frame start; exit records carry the entry's
			// position instead.
			var record = new RdiScopeLogDataRecord(threadId, componentMappingId, scopeTransientId, scopeFrameIndex, default(RdiFilePointer));
			var fieldLimits = session.FieldLimits;

			// An outer entry's size adds the caller record's bits before the total is converted to
			// bytes.
			var bitSize = record.GetBitSize(fieldLimits, recordType);
			var caller = _pendingCaller;
			if (recordType == RdiDataLogRecordType.OuterScopeEntry)
			{
				// Cleared before allocation, so the caller is used up by this one entry even when
				// the log is full.
				_pendingCaller = default(RdiScopeCallerIdRecord);
				bitSize += caller.GetBitSize(fieldLimits);
			}

			var allocated = session.DataLog.AllocateRecord(RdiRecordHelper.BitsToBytes((uint)bitSize));
			// The log is full: the index is still returned so the entry and exit stay paired, but
			// frameStart stays default and no chain link is made.
			if (allocated.IsEmpty)
				return scopeFrameIndex;

			var bitPacker = new UnsafeBitPacker(allocated.PositionInMemory);
			record.Write(ref bitPacker, fieldLimits, recordType);
			if (recordType == RdiDataLogRecordType.OuterScopeEntry)
				caller.Write(ref bitPacker, fieldLimits);
			session.DataLog.CommitRecord(allocated);
			frameStart = allocated.PositionInFile;

			lock (_indexChainLock)
			{
				// Each entered-frame record points back to the scope's previous one, so following
				// the chain walks the scope's frames from newest to oldest.
				var indexRecord = new RdiEnteredScopeFrameIndexRecord(threadId, scopeFrameIndex, frameStart, scope->LastEnteredFrame);
				var indexPosition = writeIndexChainRecord(session, indexRecord.GetRecordSize(fieldLimits), (ref UnsafeBitPacker packer) => indexRecord.Write(ref packer, fieldLimits));
				// When the index-chain log is full, LastEnteredFrame keeps pointing at the last
				// record that was written.
				if (!indexPosition.IsNull)
					scope->LastEnteredFrame = indexPosition;
			}

			return scopeFrameIndex;
		}

		private static void logOuterScopeExit(RdiSession session, int componentMappingId, uint scopeTransientId, uint scopeFrameIndex, RdiFilePointer frameStart)
		{
			var scope = session.GetScopeTableEntry(componentMappingId, scopeTransientId);
			// Frame index 0 marks an entry that was never logged.
			if (scope == null || !scope->EnableRdi || scopeFrameIndex == 0)
				return;

			var threadId = getInterprocessThreadId(session);
			var fieldLimits = session.FieldLimits;
			var record = new RdiScopeLogDataRecord(threadId, componentMappingId, scopeTransientId, scopeFrameIndex, frameStart);

			var allocated = session.DataLog.AllocateRecord(record.GetRecordSize(fieldLimits, RdiDataLogRecordType.OuterScopeExit));
			if (allocated.IsEmpty)
				return;

			var bitPacker = new UnsafeBitPacker(allocated.PositionInMemory);
			record.Write(ref bitPacker, fieldLimits, RdiDataLogRecordType.OuterScopeExit);
			session.DataLog.CommitRecord(allocated);

			lock (_indexChainLock)
			{
				// The exit index record holds both the entry's and the exit's positions and links
				// to the scope's previous exit.
				var indexRecord = new RdiExitedScopeFrameIndexRecord(threadId, scopeFrameIndex, frameStart, allocated.PositionInFile, scope->LastExitedFrame);
				var indexPosition = writeIndexChainRecord(session, indexRecord.GetRecordSize(fieldLimits), (ref UnsafeBitPacker packer) => indexRecord.Write(ref packer, fieldLimits));
				if (!indexPosition.IsNull)
					scope->LastExitedFrame = indexPosition;
			}
		}

		/// <summary>
		/// Takes the packer by ref so the lambda's writes advance the packer created in
		/// writeIndexChainRecord.
		/// </summary>
		private delegate void PackRecordDelegate(ref UnsafeBitPacker bitPacker);

		/// <summary>
		/// Returns a default position when the index-chain log has no room, and callers then leave
		/// the chain head unchanged.
		/// </summary>
		private static RdiFilePointer writeIndexChainRecord(RdiSession session, uint size, PackRecordDelegate packRecord)
		{
			var allocated = session.IndexChainLog.AllocateRecord(size);
			if (allocated.IsEmpty)
				return default(RdiFilePointer);

			var bitPacker = new UnsafeBitPacker(allocated.PositionInMemory);
			packRecord(ref bitPacker);
			session.IndexChainLog.CommitRecord(allocated);
			return allocated.PositionInFile;
		}

		/// <summary>
		/// Each overload below sizes, allocates, packs and commits one record, and returns its file
		/// position, or a default one when the data log has no room.
		/// </summary>
		private static RdiFilePointer writeDataLogRecord(RdiSession session, RdiControlFlowLineRecord record)
		{
			var allocated = session.DataLog.AllocateRecord(record.GetRecordSize(session.FieldLimits));
			if (allocated.IsEmpty)
				return default(RdiFilePointer);
			var bitPacker = new UnsafeBitPacker(allocated.PositionInMemory);
			record.Write(ref bitPacker, session.FieldLimits);
			session.DataLog.CommitRecord(allocated);
			return allocated.PositionInFile;
		}

		private static RdiFilePointer writeDataLogRecord(RdiSession session, RdiDiagnosticRecord record)
		{
			var allocated = session.DataLog.AllocateRecord(record.GetRecordSize(session.FieldLimits));
			if (allocated.IsEmpty)
				return default(RdiFilePointer);
			var bitPacker = new UnsafeBitPacker(allocated.PositionInMemory);
			record.Write(ref bitPacker, session.FieldLimits);
			session.DataLog.CommitRecord(allocated);
			return allocated.PositionInFile;
		}

		private static RdiFilePointer writeDataLogRecord(RdiSession session, RdiStateMachinePausedRecord record)
		{
			var allocated = session.DataLog.AllocateRecord(record.GetRecordSize(session.FieldLimits));
			if (allocated.IsEmpty)
				return default(RdiFilePointer);
			var bitPacker = new UnsafeBitPacker(allocated.PositionInMemory);
			record.Write(ref bitPacker, session.FieldLimits);
			session.DataLog.CommitRecord(allocated);
			return allocated.PositionInFile;
		}

		private static RdiFilePointer writeDataLogRecord(RdiSession session, RdiStateMachineResumedRecord record)
		{
			var allocated = session.DataLog.AllocateRecord(record.GetRecordSize(session.FieldLimits));
			if (allocated.IsEmpty)
				return default(RdiFilePointer);
			var bitPacker = new UnsafeBitPacker(allocated.PositionInMemory);
			record.Write(ref bitPacker, session.FieldLimits);
			session.DataLog.CommitRecord(allocated);
			return allocated.PositionInFile;
		}

		private static RdiFilePointer writeDataLogRecord(RdiSession session, RdiScopeLogDataLimitExceededRecord record)
		{
			var allocated = session.DataLog.AllocateRecord(record.GetRecordSize(session.FieldLimits));
			if (allocated.IsEmpty)
				return default(RdiFilePointer);
			var bitPacker = new UnsafeBitPacker(allocated.PositionInMemory);
			record.Write(ref bitPacker, session.FieldLimits);
			session.DataLog.CommitRecord(allocated);
			return allocated.PositionInFile;
		}
	}
}
