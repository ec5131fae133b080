/*
 * Wraps another stream and forwards every call to it. After reads, writes, seeks and most buffer
 * operations it passes the inner stream's Position to a FractionalProgressState, so the task
 * advances in proportion to streamLength. The IBufferStream members cast the inner stream to
 * BufferStream, so they throw InvalidCastException for any other stream type. Progress never moves
 * backwards: a seek below the last reported stage reports nothing.
 */
using System.IO;
using nCrunch.Common;
using nCrunch.Common.Buffering;

namespace nCrunch.Client.ProgressReporting
{
    public class ProgressReportingStream : Stream, IBufferStream
    {
        private ProgressTask _task;
        private Stream _stream;
        private FractionalProgressState _fractionalState;

        public ProgressReportingStream(Stream stream, ProgressTask task, long streamLength = 0)
        {
            // A streamLength of 0 means measuring the inner stream now, so in that case the stream
            // must support Length.
            if (streamLength == 0)
                streamLength = stream.Length;

            _fractionalState = new FractionalProgressState(streamLength, task);

            _stream = stream;
            _task = task;
        }

        public override bool CanRead
        {
            get { return _stream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return _stream.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return _stream.CanWrite; }
        }

        public override long Length
        {
            get { return _stream.Length; }
        }

        public override long Position
        {
            get { return _stream.Position; }
            set { _stream.Position = value; }
        }

        public override void Flush()
        {
            _stream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var value = _stream.Read(buffer, offset, count);
            updateProgress();
            return value;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            var value = _stream.Seek(offset, origin);
            updateProgress();
            return value;
        }

        public override void SetLength(long value)
        {
            _stream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _stream.Write(buffer, offset, count);
            updateProgress();
        }

        private void updateProgress()
        {
            // Uses the inner Position rather than counting bytes: on a 100 KB stream with
            // MaxProgress 100, a 40 KB read starting at 10 KB ends at 51200 bytes and reports 50.
            _fractionalState.UpdateProgress(_stream.Position);
        }

        public byte[] ToArray()
        {
            return ((BufferStream)_stream).ToArray();
        }

        public void WriteTo(Stream fs)
        {
            ((BufferStream)_stream).WriteTo(fs, -1);
            // C# picks this overload over the two-argument one for one-argument calls, so this
            // form reports progress after copying.
            updateProgress();
        }

        public unsafe void Write(byte* source, long count)
        {
            ((BufferStream)_stream).Write(source, count);
            updateProgress();
        }

        public unsafe long Read(byte* dest, long count)
        {
            var value = ((BufferStream)_stream).Read(dest, count);
            updateProgress();
            return value;
        }

        public string ReadString(int stringLengthInChars)
        {
            var value = ((BufferStream)_stream).ReadString(stringLengthInChars);
            updateProgress();
            return value;
        }

        /// <summary>
        /// Unlike the one-argument form, this overload, ReadFrom and Hash leave progress unchanged.
        /// </summary>
        public void WriteTo(Stream targetStream, long bytesToWrite = -1)
        {
            ((BufferStream)_stream).WriteTo(targetStream, bytesToWrite);
        }

        public long ReadFrom(Stream sourceStream, long bytesToRead = 0)
        {
            return ((BufferStream)_stream).ReadFrom(sourceStream, bytesToRead);
        }

        public FNV64 Hash(long amountToHash)
        {
            return ((BufferStream)_stream).Hash(amountToHash);
        }
    }
}
