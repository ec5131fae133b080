using System;
using System.IO;
using System.Threading;

namespace nCrunch.Core.Grid.Connectivity
{
    /// <summary>Closes a stream if grid connection establishment does not complete promptly</summary>
    public class GridHandshakeDeadline : IDisposable
    {
        private readonly Stream _stream;
        private readonly Timer _timer;
        private bool _completed;
        private bool _expired;
        private readonly object _lockHandle = new object();

        /// <summary>Initialises a new instance of the <see cref="GridHandshakeDeadline"/> class</summary>
        /// <param name="stream">The stream to close on timeout</param>
        public GridHandshakeDeadline(Stream stream)
        {
            _stream = stream;
            // One-shot timer: the due time is the handshake limit and the period Infinite, so
            // expired runs at most once.
            _timer = new Timer(expired, null, GridTransportSecurity.HandshakeTimeoutMilliseconds, Timeout.Infinite);
        }

        /// <summary>
        /// Runs on a thread-pool thread; closing the stream makes a blocked Read or Write in the
        /// handshake fail instead of waiting indefinitely.
        /// </summary>
        private void expired(object state)
        {
            lock (_lockHandle)
            {
                // Complete or Dispose may already have won the lock, in which case the stream
                // belongs to the caller and is left open.
                if (_completed) return;
                _expired = true;
                // Close failures are swallowed because the stream may already be closed by the
                // handshake's own error path.
                try { _stream.Close(); } catch (IOException) { } catch (ObjectDisposedException) { }
            }
        }

        /// <summary>Gets a value indicating whether the timeout has elapsed</summary>
        public bool HasExpired { get { lock (_lockHandle) return _expired; } }

        /// <summary>Cancels the timeout after a successful establishment</summary>
        public void Complete()
        {
            lock (_lockHandle)
            {
                // Even if the handshake appears to succeed, an expired deadline means the stream
                // was closed underneath it, so success is refused.
                if (_expired) throw new TimeoutException("The grid connection authentication timed out.");
                _completed = true;
                _timer.Dispose();
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            lock (_lockHandle)
            {
                // Marking completed keeps a callback already queued from closing the stream after
                // disposal.
                _completed = true;
                _timer.Dispose();
            }
        }
    }
}
