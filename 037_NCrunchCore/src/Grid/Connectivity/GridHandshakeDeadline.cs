/*
 * Gives a stream handshake ten seconds: a one-shot timer closes the stream when it fires, unless
 * Complete or Dispose has run first. The shared lock makes expiry and completion exclusive, so
 * Complete either stops the timer or reports the timeout.
 */
using System;
using System.IO;
using System.Threading;

namespace nCrunch.Core.Grid.Connectivity
{
	public class GridHandshakeDeadline : IDisposable
	{
		private readonly Stream _stream;
		private readonly Timer _timer;
		private readonly object _lockHandle = new object();
		private bool _completed;
		private bool _expired;

		public GridHandshakeDeadline(Stream stream)
		{
			_stream = stream;
			_timer = new Timer(expired, null, 10000, Timeout.Infinite);
		}

		private void expired(object state)
		{
			lock (_lockHandle)
			{
				if (_completed)
				{
					return;
				}

				_expired = true;
				try
				{
					_stream.Close();
				}
				catch (IOException)
				{
				}
				catch (ObjectDisposedException)
				{
				}
			}
		}

		public bool HasExpired { get { lock (_lockHandle) { return _expired; } } }

		public void Complete()
		{
			lock (_lockHandle)
			{
				if (_expired)
				{
					// Expiry has already closed the stream, so the handshake cannot count as
					// successful.
					throw new TimeoutException("The grid connection authentication timed out.");
				}

				_completed = true;
				_timer.Dispose();
			}
		}

		public void Dispose()
		{
			lock (_lockHandle)
			{
				_completed = true;
				_timer.Dispose();
			}
		}
	}
}
