/*
 * Presents a pair of shared-memory channels as a bidirectional, non-seekable Stream: writes go
 * through an IpcWriter and reads through an IpcReader. Host and client use crossed map names, so
 * one side's writer channel is the other side's reader. Connect must run before Read or Write.
 * Reads block until the full count has arrived. Members needing length, position or whole-buffer
 * access throw NotSupportedException.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.Buffering;

namespace nCrunch.TaskRunner.Ipc.Fast
{
    public unsafe class IpcStream : Stream, IBufferStream
    {
        private IpcReader _reader;
        private IpcWriter _writer;

        public IpcStream(string ipcName, bool isHost)
        {
            // For ipcName "X", the host writes on "X_writer" and reads from "X_reader"; the client
            // uses the same two names the other way round.
            if (isHost)
            {
                _writer = new IpcWriter(ipcName + "_writer");
                _reader = new IpcReader(ipcName + "_reader");
            }
            else
            {
                _writer = new IpcWriter(ipcName + "_reader");
                _reader = new IpcReader(ipcName + "_writer");
            }
        }

        public void Connect()
        {
            Connect(-1);
        }

        public void Connect(int timeoutInMilliseconds)
        {
            Connect(timeoutInMilliseconds, null);
        }

        public void Connect(int timeoutInMilliseconds, WaitHandle cancellationWaitHandle)
        {
            // The writer is initialised first because setting its init event is what lets the
            // peer's reader Initialise return; doing this before waiting on our own reader lets
            // both ends connect without deadlock.
            _writer.Initialise();
            _reader.Initialise(timeoutInMilliseconds, cancellationWaitHandle);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            _reader.Dispose();
            _writer.Dispose();
        }

        public override void Flush()
        {            
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            _reader.Read(buffer, offset, count);
            // The reader blocks until all count bytes are copied, so the full count is returned.
            return count;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _writer.Write(buffer, offset, count);
        }

        public long Read(byte* dest, long count)
        {
            // The long count is cast to int before being passed to the reader.
            _reader.Read(dest, (int)count);
            return count;
        }

        public void Write(byte* source, long count)
        {
            _writer.Write(source, (int) count);
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public byte[] ToArray()
        {
            throw new NotSupportedException();
        }

        public string ReadString(int stringLengthInChars)
        {
            throw new NotSupportedException();
        }

        public void WriteTo(Stream targetStream, long bytesToWrite = -1)
        {
            throw new NotSupportedException();
        }

        public long ReadFrom(Stream sourceStream, long bytesToRead = 0)
        {
            throw new NotSupportedException();
        }

        public FNV64 Hash(long amountToHash)
        {
            throw new NotSupportedException();
        }
    }
}
