/*
 * Queues byte messages from any thread and writes them to one stream on a background thread
 * started by the constructor. WriteMessage appends under a lock and signals an auto-reset event.
 * The writer then wakes, drains the queue in the order messages were added while holding the lock,
 * and waits again. Close sets an exit flag and signals once more, so the loop can drain what is
 * left and stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace nCrunch.Common.Shared
{
	public class StreamWriterThread
	{
		private readonly Stream _stream;
		private List<byte[]> _messagesInQueue = new List<byte[]>();
		private readonly AutoResetEvent _messageReadyEvent = new AutoResetEvent(false);
		private volatile bool _exitFlag;

		public StreamWriterThread(Stream stream)
		{
			_stream = stream;

			var thread = new Thread(sendMessagesOnBackgroundThread);
			thread.IsBackground = true;
			thread.Start();
		}

		private void sendMessagesOnBackgroundThread(object x)
		{
			try
			{
				while (!_exitFlag || hasQueuedMessages())
				{
					_messageReadyEvent.WaitOne();
					lock (_messagesInQueue)
					{
						while (_messagesInQueue.Count > 0)
						{
							var message = _messagesInQueue[0];
							_messagesInQueue.RemoveAt(0);
							_stream.WriteMessage(message);
						}
					}
				}
			}
			catch (Exception ex)
			{
				// An exception from the stream ends the loop, so messages still queued are not
				// written.
				Console.WriteLine(ex);
            }
		}

		private bool hasQueuedMessages()
		{
			lock (_messagesInQueue)
			{
				return _messagesInQueue.Count > 0;
			}
		}

		public void WriteMessage(byte[] message)
		{
			lock (_messagesInQueue)
			{
				_messagesInQueue.Add(message);
			}
			_messageReadyEvent.Set();
		}
		
		public void Log(string message)
		{
			message = "["+DateTime.Now.ToString("HH:mm:ss.FFFF") + "] " + message;
			Console.WriteLine(message);
			WriteMessage(Encoding.UTF8.GetBytes(message));
		}

		public void Close()
		{
			_exitFlag = true;
			_messageReadyEvent.Set();
		}
	}
}
