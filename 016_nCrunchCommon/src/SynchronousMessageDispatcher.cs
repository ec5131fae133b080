/*
 * Dispatcher that invokes each delegate immediately on the caller's thread with the event as its
 * sole argument; the queue-inspection members throw NotSupportedException.
 */
using System;

namespace nCrunch.Common {
	public class SynchronousMessageDispatcher : ICoreMessageDispatcher, IMessageDispatcher, IUIMessageDispatcher {
		public void DispatchMessage(Delegate @delegate, RoutedEvent parameter) {
			var parameters = new object[1];
			parameters[0] = parameter;
			@delegate.DynamicInvoke(parameters);
		}

		public bool CheckMessagesExist(Func<RoutedEvent, bool> filter = null) {
			throw new NotSupportedException();
		}

		public void BlockUntilQueueIsEmpty() {
			throw new NotSupportedException();
		}

		public bool DispatcherIsActive {
			get { throw new NotSupportedException(); }
		}

		/// <summary>
		/// bufferTime and underlyingDispatcher are ignored, so there is no buffering or delay.
		/// </summary>
		public void DispatchMessage(Delegate @delegate, RoutedEvent routedEvent, int bufferTime, IMessageDispatcher underlyingDispatcher) {
			var parameters = new object[1];
			parameters[0] = routedEvent;
			@delegate.DynamicInvoke(parameters);
		}
	}
}
