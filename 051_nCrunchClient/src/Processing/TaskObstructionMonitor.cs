/*
 * Blocks callers while the IDE reports a build in progress. Build-start and build-finish events,
 * handled on the thread pool, reset and set a manual-reset event.
 * HoldBuildThreadUntilExecutionIsAllowed waits on that event.
 */
using System.Threading;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;

namespace nCrunch.Client.Processing
{
	public class TaskObstructionMonitor
	{
		private volatile bool _ideIsBuilding;
		/// <summary>
		/// The event starts signalled, so callers pass straight through until a build starts.
		/// </summary>
		private ManualResetEvent _waitHandle = new ManualResetEvent( true );

		public TaskObstructionMonitor()
		{
			EventRouter.SubscribeTo<DteBuildStartedEvent>( dteBuildStarted, EventSubscriptionThread.ThreadPool );
			EventRouter.SubscribeTo<DteBuildFinishedEvent>( dteBuildFinished, EventSubscriptionThread.ThreadPool );
		}

		private void dteBuildStarted( DteBuildStartedEvent e )
		{
			_waitHandle.Reset();
			_ideIsBuilding = true;
		}

		private void dteBuildFinished( DteBuildFinishedEvent e )
		{
			_ideIsBuilding = false;
			_waitHandle.Set();
		}

		public void HoldBuildThreadUntilExecutionIsAllowed()
		{
			if( _ideIsBuilding )
				Logger.LogLine( "Thread is being held until queue is unobstructed" );

			// Only the wait handle decides the blocking; the flag only controls the log line. The
			// wait has no timeout, so a start event without a matching finish keeps callers held.
			_waitHandle.WaitOne();
		}
	}
}
