/*
 * Delivers events of type T to a handler with throttling. The first event after a quiet spell is
 * dispatched at once and starts a timer cycle of mnBufferTime milliseconds. Events arriving during
 * the cycle are collected, and when the timer fires they are merged into the newest one, which is
 * dispatched alone before another cycle starts. A cycle in which nothing arrives returns the
 * subscription to idle. moBuffer, guarded by moLock, holds this state.
 */
using System;
using nCrunch.Common.EventPiping;

namespace nCrunch.Common
{
	public class BufferedEventSubscription<T> where T : RoutedEvent
	{
		private readonly object moLock = new object();
		private readonly IMessageDispatcher moDispatcher;
		private readonly Action<T> moEventHandler;
		private readonly int mnBufferTime;
		/// <summary>
		/// Null while idle. Non-null while a timer cycle runs, holding the events received since
		/// the last dispatch.
		/// </summary>
		private System.Collections.Generic.IList<RoutedEvent> moBuffer;

		public BufferedEventSubscription( Action<T> eventHandler, EventSubscriptionThread thread, object key, int bufferTime, IMessageDispatcher underlyingDispatcher )
		{
			mnBufferTime = bufferTime;
			moDispatcher = underlyingDispatcher;
			moEventHandler = eventHandler;

			EventRouter.SubscribeTo<T>( ReceiveEvent, thread, key, 0 );
		}

		public void ReceiveEvent( T receivedEvent )
		{
			lock( moLock )
			{
				// Idle: send this event straight away and begin a cycle. Later events wait in the
				// buffer until the timer fires.
				if( moBuffer == null )
				{
					moBuffer = new System.Collections.Generic.List<RoutedEvent>();

					moDispatcher.DispatchMessage( moEventHandler, receivedEvent );
					moDispatcher.DispatchMessage( new Action<RoutedEvent>( scheduleBufferCompleteMessage ), new BufferedEventCompleteEvent() );
				}
				else
				{
					moBuffer.Add( receivedEvent );
				}
			}
		}

		private void scheduleBufferCompleteMessage( RoutedEvent completeEvent )
		{
			ITimerFactory timerFactory = ServiceLocator.Get<ITimerFactory>();
			// A bufferTime of 500, for example, gives a half-second collection window.
			timerFactory.InvokeTimedAction( new TimeSpan( 0, 0, 0, 0, mnBufferTime ), dispatchBufferCompleteMessage, true );
		}

		private void dispatchBufferCompleteMessage()
		{
			System.Collections.Generic.IList<RoutedEvent> oBufferToProcess;

			RoutedEvent oProcessedEvent;

			lock( moLock )
			{
				oBufferToProcess = moBuffer;

				// Nothing arrived during the window, so go idle and let the next event be
				// dispatched immediately.
				if( oBufferToProcess.Count == 0 )
				{
					moBuffer = null;
					return;
				}

				moBuffer = new System.Collections.Generic.List<RoutedEvent>();

				// Each event absorbs its predecessor, so with buffered B, C, D: C merges B, then D
				// merges C (already holding B). D ends up carrying all three.
				for( int i = 1; i < oBufferToProcess.Count; i++ )
					oBufferToProcess[ i ].MergeDataFrom( oBufferToProcess[ i - 1 ] );

				oProcessedEvent = oBufferToProcess[ oBufferToProcess.Count - 1 ];

				oProcessedEvent.CanBeBuffered = false;
			}

			// Dispatched outside the lock. A fresh cycle is then scheduled so that events arriving
			// meanwhile form the next batch.
			moDispatcher.DispatchMessage( moEventHandler, oProcessedEvent );
			moDispatcher.DispatchMessage( new Action<RoutedEvent>( scheduleBufferCompleteMessage ), new BufferedEventCompleteEvent() );
		}

		private sealed class BufferedEventCompleteEvent : RoutedEvent
		{
			protected override string GetEventSummary()
			{
				return null;
			}
		}
	}
}
