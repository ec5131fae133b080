/*
 * Logs captured values into the session's data log. Each public NCrunchLog method hands its value
 * to logValue, logString or logCustom. The WithReturn forms return the value unchanged, so a call
 * can wrap an expression. Each of the three helpers returns at once when tryBeginLogging fails,
 * and clears _isLogging in a finally. Every record is reserved by allocateDataPoint, which checks
 * the data point and its scope, counts the bytes against the scope and writes the header. The
 * caller then writes the value after the header and commits the record.
 */
using System;
using System.Threading;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	/// <summary>
	/// Data point logging. A data point record is its packed header followed by the raw value:
	/// primitives as their bytes, strings as a 0 byte, an int length (Int32.MaxValue for null, the
	/// high bit set when cut to the data point's length limit) and UTF-16 text, custom data as the
	/// handler id, an int length and the captured bytes. Objects are logged as strings.
	/// </summary>
	public static unsafe partial class RdiEventListener
	{
		public static void NCrunchLogBoolean(bool value, int componentMappingId, uint dataPointTransientId)
		{
			logValue(value, componentMappingId, dataPointTransientId);
		}

		public static bool NCrunchLogWithReturnBoolean(bool value, int componentMappingId, uint dataPointTransientId)
		{
			logValue(value, componentMappingId, dataPointTransientId);
			return value;
		}

		public static void NCrunchLogSByte(sbyte value, int componentMappingId, uint dataPointTransientId)
		{
			logValue(value, componentMappingId, dataPointTransientId);
		}

		public static sbyte NCrunchLogWithReturnSByte(sbyte value, int componentMappingId, uint dataPointTransientId)
		{
			logValue(value, componentMappingId, dataPointTransientId);
			return value;
		}

		public static void NCrunchLogByte(byte value, int componentMappingId, uint dataPointTransientId)
		{
			logValue(value, componentMappingId, dataPointTransientId);
		}

		public static byte NCrunchLogWithReturnByte(byte value, int componentMappingId, uint dataPointTransientId)
		{
			logValue(value, componentMappingId, dataPointTransientId);
			return value;
		}

		public static void NCrunchLogShort(short value, int componentMappingId, uint dataPointTransientId)
		{
			logValue(value, componentMappingId, dataPointTransientId);
		}

		public static short NCrunchLogWithReturnShort(short value, int componentMappingId, uint dataPointTransientId)
		{
			logValue(value, componentMappingId, dataPointTransientId);
			return value;
		}

		public static void NCrunchLogUShort(ushort value, int componentMappingId, uint dataPointTransientId)
		{
			logValue(value, componentMappingId, dataPointTransientId);
		}

		public static ushort NCrunchLogWithReturnUShort(ushort value, int componentMappingId, uint dataPointTransientId)
		{
			logValue(value, componentMappingId, dataPointTransientId);
			return value;
		}

		public static void NCrunchLogInt(int value, int componentMappingId, uint dataPointTransientId)
		{
			logValue(value, componentMappingId, dataPointTransientId);
		}

		public static int NCrunchLogWithReturnInt(int value, int componentMappingId, uint dataPointTransientId)
		{
			logValue(value, componentMappingId, dataPointTransientId);
			return value;
		}

		public static void NCrunchLogUInt(uint value, int componentMappingId, uint dataPointTransientId)
		{
			logValue(value, componentMappingId, dataPointTransientId);
		}

		public static uint NCrunchLogWithReturnUInt(uint value, int componentMappingId, uint dataPointTransientId)
		{
			logValue(value, componentMappingId, dataPointTransientId);
			return value;
		}

		public static void NCrunchLogLong(long value, int componentMappingId, uint dataPointTransientId)
		{
			logValue(value, componentMappingId, dataPointTransientId);
		}

		public static long NCrunchLogWithReturnLong(long value, int componentMappingId, uint dataPointTransientId)
		{
			logValue(value, componentMappingId, dataPointTransientId);
			return value;
		}

		public static void NCrunchLogULong(ulong value, int componentMappingId, uint dataPointTransientId)
		{
			logValue(value, componentMappingId, dataPointTransientId);
		}

		public static ulong NCrunchLogWithReturnULong(ulong value, int componentMappingId, uint dataPointTransientId)
		{
			logValue(value, componentMappingId, dataPointTransientId);
			return value;
		}

		public static void NCrunchLogFloat(float value, int componentMappingId, uint dataPointTransientId)
		{
			logValue(value, componentMappingId, dataPointTransientId);
		}

		public static float NCrunchLogWithReturnFloat(float value, int componentMappingId, uint dataPointTransientId)
		{
			logValue(value, componentMappingId, dataPointTransientId);
			return value;
		}

		public static void NCrunchLogDouble(double value, int componentMappingId, uint dataPointTransientId)
		{
			logValue(value, componentMappingId, dataPointTransientId);
		}

		public static double NCrunchLogWithReturnDouble(double value, int componentMappingId, uint dataPointTransientId)
		{
			logValue(value, componentMappingId, dataPointTransientId);
			return value;
		}

		public static void NCrunchLogChar(char value, int componentMappingId, uint dataPointTransientId)
		{
			logValue(value, componentMappingId, dataPointTransientId);
		}

		public static char NCrunchLogWithReturnChar(char value, int componentMappingId, uint dataPointTransientId)
		{
			logValue(value, componentMappingId, dataPointTransientId);
			return value;
		}

		public static void NCrunchLogString(string value, int componentMappingId, uint dataPointTransientId)
		{
			logString(value, componentMappingId, dataPointTransientId, false);
		}

		public static string NCrunchLogWithReturnString(string value, int componentMappingId, uint dataPointTransientId)
		{
			logString(value, componentMappingId, dataPointTransientId, false);
			return value;
		}

		/// <summary>
		/// Objects go through logString with isObject set, so they are stored as text and never as
		/// raw bytes.
		/// </summary>
		public static void NCrunchLogObject(object value, int componentMappingId, uint dataPointTransientId)
		{
			logString(value, componentMappingId, dataPointTransientId, true);
		}

		public static object NCrunchLogWithReturnObject(object value, int componentMappingId, uint dataPointTransientId)
		{
			logString(value, componentMappingId, dataPointTransientId, true);
			return value;
		}

		public static void NCrunchLogCustom(object value, int componentMappingId, uint dataPointTransientId, ulong rdiDataTypeHandlerId)
		{
			logCustom(value, componentMappingId, dataPointTransientId, rdiDataTypeHandlerId);
		}

		public static object NCrunchLogWithReturnCustom(object value, int componentMappingId, uint dataPointTransientId, ulong rdiDataTypeHandlerId)
		{
			logCustom(value, componentMappingId, dataPointTransientId, rdiDataTypeHandlerId);
			return value;
		}

		/// <summary>
		/// The value's own bytes are logged: sizeof(TValue) is 1 for bool and byte, 2 for char, and
		/// 8 for long and double. Taking &amp;value is allowed because the parameter is a fixed
		/// local and the unmanaged constraint gives the type a pointer form.
		/// </summary>
		private static void logValue<TValue>(TValue value, int componentMappingId, uint dataPointTransientId) where TValue : unmanaged
		{
			RdiSession session;
			if (!tryBeginLogging(out session))
				return;

			try
			{
				logDataPoint(session, componentMappingId, dataPointTransientId, (byte*)&value, sizeof(TValue));
			}
			finally
			{
				// Reset in finally, so the flag is cleared whether logging returns early,
				// completes or throws.
				_isLogging = false;
			}
		}

		private static void logDataPoint(RdiSession session, int componentMappingId, uint dataPointTransientId, byte* value, int valueSize)
		{
			// Fails for an unknown data point, a disabled or over-limit scope, or a full log. In
			// any of these cases nothing is copied.
			var allocation = allocateDataPoint(session, componentMappingId, dataPointTransientId, (uint)valueSize);
			if (allocation.AllocationFailed)
				return;

			Buffer.MemoryCopy(value, allocation.DataWritePosition, valueSize, valueSize);
			// Committed only after the value bytes are in place.
			session.DataLog.CommitRecord(allocation.Record);
		}

		/// <summary>
		/// Objects are turned into text by the session's type handling strategy. A ToString that
		/// throws is logged as the type name.
		/// </summary>
		private static void logString(object value, int componentMappingId, uint dataPointTransientId, bool isObject)
		{
			RdiSession session;
			if (!tryBeginLogging(out session))
				return;

			try
			{
				// For a string call this is the value itself. For an object it is replaced below,
				// and a null object leaves it null.
				var text = value as string;
				if (isObject && value != null)
				{
					try
					{
						// Under CallToString the object's own text is logged. Any other strategy
						// logs only the object's full type name.
						text = session.GetTypeHandlingStrategyForObject(value) == RdiTypeHandlingStrategy.CallToString ? value.ToString() : value.GetType().FullName;
					}
					catch (Exception)
					{
						text = value.GetType().FullName;
					}
				}

				// Looked up here for its StringLengthLimit. A missing entry means nothing is
				// logged.
				var dataPoint = session.GetDataPointTableEntry(componentMappingId, dataPointTransientId);
				if (dataPoint == null)
					return;

				var length = text?.Length ?? 0;
				// A limit of 0 means no cut. With limit 2, "abcd" keeps two characters and stores
				// 2 | 0x80000000 as its length.
				var isCut = dataPoint->StringLengthLimit > 0 && length > dataPoint->StringLengthLimit;
				if (isCut)
					length = (int)dataPoint->StringLengthLimit;

				// One flag byte, a four-byte length and two bytes per UTF-16 char. For example,
				// "abc" needs 1 + 4 + 6 = 11 bytes, and null needs 5.
				var allocation = allocateDataPoint(session, componentMappingId, dataPointTransientId, (uint)(1 + 4 + length * 2));
				if (allocation.AllocationFailed)
					return;

				var data = allocation.DataWritePosition;
				*data = 0;
				*(int*)(data + 1) = text == null ? int.MaxValue : (isCut ? (int)(length | 0x80000000) : length);
				// fixed on a null string gives a null pointer, hence the check. Only the first
				// length characters are copied, which drops the cut tail.
				fixed (char* characters = text)
				{
					if (characters != null)
						Buffer.MemoryCopy(characters, data + 5, length * 2, length * 2);
				}
				session.DataLog.CommitRecord(allocation.Record);
			}
			finally
			{
				_isLogging = false;
			}
		}

		/// <summary>
		/// The registered data capturer writes the value; a value with no capturer, or null, is
		/// logged with no custom bytes.
		/// </summary>
		private static void logCustom(object value, int componentMappingId, uint dataPointTransientId, ulong rdiDataTypeHandlerId)
		{
			RdiSession session;
			if (!tryBeginLogging(out session))
				return;

			try
			{
				// Carries the ids the allocator callback needs, since the capturer calls
				// allocateCustomData with only a size and this context.
				var context = new RdiDataCaptureContext
				{
					InterprocessThreadId = getInterprocessThreadId(session),
					ComponentMappingId = componentMappingId,
					DataPointTransientId = dataPointTransientId,
					RdiDataTypeHandlerId = rdiDataTypeHandlerId
				};

				// _dataCapturers may be null, and then no capturer is used.
				var capturer = value == null ? null : _dataCapturers?.GetDataCapturer(rdiDataTypeHandlerId);
				var record = capturer != null
					? capturer.WriteRecordToRdiLog(value, allocateCustomData, context)
					: allocateCustomData(0, context).Record;

				// An empty record means nothing was reserved, so there is nothing to commit.
				if (!record.IsEmpty)
					session.DataLog.CommitRecord(record);
			}
			finally
			{
				_isLogging = false;
			}
		}

		private static RdiDataCaptureAllocationRecord allocateCustomData(uint dataSize, RdiDataCaptureContext captureContext)
		{
			// Read from the static field because the capturer calls this without a session. A null
			// session fails the allocation.
			var session = _session;
			if (session == null)
				return new RdiDataCaptureAllocationRecord { AllocationFailed = true };

			// The custom payload is an 8-byte handler id, a 4-byte length, then the data. For
			// example, 100 captured bytes reserve 112 value bytes after the header.
			var allocation = allocateDataPoint(session, captureContext.ComponentMappingId, captureContext.DataPointTransientId, 8 + 4 + dataSize);
			if (allocation.AllocationFailed)
				return allocation;

			*(ulong*)allocation.DataWritePosition = captureContext.RdiDataTypeHandlerId;
			*(int*)(allocation.DataWritePosition + 8) = (int)dataSize;
			// Moved past the 12-byte prefix, so the capturer writes its bytes right after the
			// length.
			allocation.DataWritePosition += 12;
			return allocation;
		}

		/// <summary>
		/// Reserves a data point record and writes its header. Fails for an unknown data point, a
		/// disabled scope, or a scope past its data limit; the first time the limit is passed the
		/// scope is marked and a limit record written.
		/// </summary>
		private static RdiDataCaptureAllocationRecord allocateDataPoint(RdiSession session, int componentMappingId, uint dataPointTransientId, uint valueSize)
		{
			var failed = new RdiDataCaptureAllocationRecord { AllocationFailed = true };

			var dataPoint = session.GetDataPointTableEntry(componentMappingId, dataPointTransientId);
			if (dataPoint == null)
				return failed;

			var scope = session.GetScopeTableEntry(componentMappingId, dataPoint->OuterScopeTransientId);
			// Later calls for a scope already marked as over its limit fail here, without writing
			// another limit record.
			if (scope == null || !scope->EnableRdi || scope->DataLimitExceededType != RdiDataLimitExceededType.NotExceeded)
				return failed;

			var threadId = getInterprocessThreadId(session);
			var header = new RdiDataPointLogDataRecord(threadId, dataPointTransientId, componentMappingId);
			// The header is bit-packed, so its size depends on the session's field limits.
			var headerSize = header.GetRecordSize(session.FieldLimits);
			var recordSize = headerSize + valueSize;

			// The counters are raised by the full record size before the limit check, and they
			// stay raised if the check or the allocation fails. The fields are updated through int
			// pointers so Interlocked.Add can be used across threads.
			var dataBytesAllocated = (uint)Interlocked.Add(ref *(int*)&scope->DataBytesAllocated, (int)recordSize);
			Interlocked.Add(ref *(int*)&scope->TotalBytesAllocated, (int)recordSize);
			// A DataLimit of 0 means no limit. Example: with limit 100 and 90 bytes already
			// counted, a 14-byte record brings the total to 104 and fails.
			if (scope->DataLimit > 0 && dataBytesAllocated > scope->DataLimit)
			{
				scope->DataLimitExceededType = RdiDataLimitExceededType.UserDefinedLimit;
				writeDataLogRecord(session, new RdiScopeLogDataLimitExceededRecord(threadId, RdiDataLimitExceededType.UserDefinedLimit));
				return failed;
			}

			var allocated = session.DataLog.AllocateRecord(recordSize);
			// Empty means the log had no room for the record.
			if (allocated.IsEmpty)
				return failed;

			var bitPacker = new UnsafeBitPacker(allocated.PositionInMemory);
			// The header is packed at the start of the reservation, and the value goes headerSize
			// bytes in.
			header.Write(ref bitPacker, session.FieldLimits);

			return new RdiDataCaptureAllocationRecord { Record = allocated, DataWritePosition = allocated.PositionInMemory + headerSize };
		}
	}
}
