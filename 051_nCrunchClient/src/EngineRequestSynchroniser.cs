/*
 * Turns an asynchronous engine request into a blocking call. It subscribes to the response event
 * type, queues the requesting action as a core action, and waits for a matching event or the
 * timeout, which defaults to 16000 ms. On timeout it throws, and in every case it unsubscribes and
 * disposes the wait handle.
 */
using System;
using System.Threading;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Threading;

namespace nCrunch.Client
{
	public class EngineRequestSynchroniser<TResponseEvent> where TResponseEvent : RoutedEvent
	{
		private readonly AutoResetEvent _responseReceivedEvent;

		public static TResponseEvent RequestEventResponse(Action requestingCode, int timeout = 16000)
		{
			var synchroniser = new EngineRequestSynchroniser<TResponseEvent>(requestingCode, timeout);
			return synchroniser.Response;
		}

		public EngineRequestSynchroniser(Action requestingCode, int timeout)
		{
			_responseReceivedEvent = new AutoResetEvent(false);

			EventRouter.SubscribeTo<TResponseEvent>(handleResponse, EventSubscriptionThread.Any);

			try
			{
				QueuedActionHandler.QueueCoreAction(requestingCode);
				if (!_responseReceivedEvent.WaitOne(timeout))
					throw new System.Exception("Event response timeout");
			}
			finally
			{
				EventRouter.UnsubscribeFrom<TResponseEvent>(handleResponse);
				_responseReceivedEvent.Dispose();
			}
		}

		/// <summary>
		/// A response may arrive after the constructor has disposed the handle, for example after a
		/// timeout, so the resulting ObjectDisposedException is swallowed.
		/// </summary>
		private void handleResponse(TResponseEvent e)
		{
			Response = e;

			try
			{
				_responseReceivedEvent.Set();
			}
			catch (ObjectDisposedException)
			{
			}

		}

		public TResponseEvent Response { get; private set; }
	}
}
