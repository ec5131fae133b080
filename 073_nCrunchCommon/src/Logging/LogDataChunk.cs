/*
 * Encodes one log entry as a packed binary record in a shared buffer and decodes it again through
 * a pointer to its start. WriteChunk lays out verbosity, tick-count timestamp, process id, thread
 * id, task log id, thread name and message, then pads to a multiple of 4; the getters read the
 * same fixed offsets. CalculateExpectedChunkSize gives the size before writing and ChunkSize
 * after, so a writer can reserve space first. Timestamps are milliseconds since system start,
 * turned into clock time with a start time computed once per process.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using nCrunch.Common.Buffering;

namespace nCrunch.Common.Logging
{
    public unsafe struct LogDataChunk
    {
        private static int _currentProcessId;
        private static readonly DateTime _timeSystemWasStarted;
        private readonly byte* _chunkStart;
        private static bool _useShortTickCount;
        private static readonly bool _isMono = Type.GetType("Mono.Runtime") != null;

        [DllImport("kernel32.dll")]
        static extern ulong GetTickCount64();

        [DllImport("kernel32.dll")]
        static extern uint GetTickCount();

        static LogDataChunk()
        {
            _currentProcessId = System.Diagnostics.Process.GetCurrentProcess().Id;
            _useShortTickCount = false;
            // Subtracting the current tick count from now estimates system start; e.g. 5,000 ms of
            // ticks at 10:00:05 gives 10:00:00.
            _timeSystemWasStarted = DateTime.Now.AddMilliseconds(getTickCount() * -1);
        }

        public LogDataChunk(UnsafeBufferHandler buffer, int position)
        {
            _chunkStart = buffer.GetPointerAt(position);
        }

        public static int CalculateExpectedChunkSize(int chunkStringValueLength)
        {
            // Uses the calling thread's name, so it matches the chunk WriteChunk writes on the
            // same thread. E.g. name "?" and a 10-char message give 38 + 2 + 20 + 1 = 61 bytes,
            // padded to 64.
            return NumberExtensions.AlignToMultipleOf4(38 + getCurrentThreadName().Length*2 + chunkStringValueLength*2 + 1);
        }

        private static string getCurrentThreadName()
        {
            return LoggingHelper.CustomThreadName ?? "?";
        }

        public static LogDataChunk WriteChunk(UnsafeBufferHandler buffer, string message, int writePosition, LogVerbosity verbosity)
        {
            var startWritePosition = writePosition;

            // Header offsets: verbosity 0, timestamp 1, process id 9, thread id 13, task id halves
            // 17 and 25, name length 33, message length 34; the getters below read these.
            buffer.WriteByte(writePosition, (byte)verbosity);
            writePosition++;

            buffer.WriteUInt64(writePosition, (ulong)getTickCount());
            writePosition += sizeof(ulong);

            buffer.WriteInt32(writePosition, _currentProcessId);
            writePosition += sizeof(int);

            buffer.WriteInt32(writePosition, Thread.CurrentThread.ManagedThreadId);
            writePosition += sizeof(int);

            buffer.WriteInt64(writePosition, LoggingHelper.TaskLogId.A);
            writePosition += sizeof(long);

            buffer.WriteInt64(writePosition, LoggingHelper.TaskLogId.B);
            writePosition += sizeof(long);

            var currentThreadName = LoggingHelper.CustomThreadName ?? "?";
            // The name length gets a single byte, the message length four.
            buffer.WriteByte(writePosition, (byte)currentThreadName.Length);
            writePosition += sizeof(byte);

            buffer.WriteInt32(writePosition, message.Length);
            writePosition += sizeof(int);

            // Both strings are stored as two bytes per char with no separator; the stored lengths
            // alone locate them.
            buffer.WriteString(writePosition, currentThreadName);
            writePosition += currentThreadName.Length*2;

            buffer.WriteString(writePosition, message);
            writePosition += message.Length*2;

            // A zero byte ends the message, then zeros pad until the absolute buffer position is a
            // multiple of 4, so the next chunk starts aligned; e.g. ending at 61 fills 61 to 63.
            buffer.WriteByte(writePosition, 0);
            writePosition += sizeof(byte);                                    
            
            while(writePosition % 4 > 0)
                buffer.WriteByte(writePosition++, 0);

            return new LogDataChunk(buffer, startWritePosition);
        }

        public LogVerbosity Verbosity
        {
            get { return (LogVerbosity)(*_chunkStart); }
        }

        public ulong TimeStamp
        {
            // Read as a signed long and cast, giving back the ulong written at offset 1.
            get { return (ulong)(*(long*)(_chunkStart + 1)); }
        }

        public int ProcessId
        {
            get { return *(int*)(_chunkStart + 9); }
        }

        public int ThreadId
        {
            get { return *(int*)(_chunkStart + 13); }
        }

        public TaskLogId TaskLogId
        {
            get { return new TaskLogId(*(long*)(_chunkStart + 17), *(long*)(_chunkStart + 25)); }
        }

        public byte ThreadNameLength
        {
            get { return *(_chunkStart + 33); }
        }

        public int MessageLength
        {
            get { return *(int*)(_chunkStart + 34); }
        }

        public char* ThreadName
        {
            get { return (char*)(_chunkStart + 38); }
        }

        public char* Message
        {
            // The message begins right after the name's two bytes per char.
            get { return (char*)(_chunkStart + 38 + (ThreadNameLength*2)); }
        }

        public int ChunkSize
        {
            // Derived from the stored lengths with the same formula as CalculateExpectedChunkSize.
            get { return NumberExtensions.AlignToMultipleOf4(38 + ThreadNameLength*2 + MessageLength*2 + 1); }
        }

        public string GetMessageString()
        {
            return convertStringValue(Message, MessageLength);
        }

        public string GetThreadNameString()
        {
            return convertStringValue(ThreadName, ThreadNameLength);
        }

        /// <summary>
        /// Copies length chars one by one from the pointer into a new string.
        /// </summary>
        private string convertStringValue(char* value, int length)
        {
            var convertedValue = new StringBuilder(length);

            for (int c = 0; c < length; c++)
            {
                convertedValue.Append(*value);
                value++;
            }

            return convertedValue.ToString();
        }

        public DateTime GetLogDateTime()
        {
            var startTime = _timeSystemWasStarted;
            // Timestamps count from system start, so chunks written by other processes on the
            // machine convert through this process's start estimate.
            return startTime.AddMilliseconds(TimeStamp);
        }

        public override string ToString()
        {
            var convertedValue = new StringBuilder();

            CopyChunk(convertedValue);

            return convertedValue.ToString();
        }

        public void CopyChunk(StringBuilder copyTarget)
        {
            // Produces "[PID:<pid> <HH:mm:ss.FFFF> <thread name>-<thread id>] <message>" plus a
            // newline; verbosity and task log id are left out.
            copyTarget.Append("[PID:" + ProcessId);
            copyTarget.Append(' ');
            copyTarget.Append(GetLogDateTime().ToString("HH:mm:ss.FFFF"));
            copyTarget.Append(' ');

            var threadName = ThreadName;

            for (int c = 0; c < ThreadNameLength; c++)
            {
                copyTarget.Append(*threadName);
                threadName++;
            }

            copyTarget.Append('-');
            copyTarget.Append(ThreadId);
            copyTarget.Append("] ");

            var messageChar = Message;

            for (int c = 0; c < MessageLength; c++)
            {
                copyTarget.Append(*messageChar);
                messageChar++;
            }

            copyTarget.AppendLine();
        }

        private static long getTickCount()
        {
            // The 32-bit source is used only when the short flag is set; otherwise Mono uses
            // Environment.TickCount and other runtimes GetTickCount64.
            if (_useShortTickCount)
                return GetTickCount();

            // Mono on Unix has no kernel32; its tick count also runs from boot.
            if (_isMono)
                return (uint)Environment.TickCount;

            return (long)GetTickCount64();
        }
    }
}
