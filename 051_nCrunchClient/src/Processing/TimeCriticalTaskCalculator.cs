using nCrunch.Client.Grid;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Settings;
using nCrunch.Core.Settings;

namespace nCrunch.Client.Processing
{
	/// <summary>
	/// Works out how many threads non-urgent work may use, depending on fast-lane reservations and
	/// churn mode.
	/// </summary>
	public class TimeCriticalTaskCalculator
	{
		private bool _churnModeActive;

		public TimeCriticalTaskCalculator()
		{
			EventRouter.SubscribeTo<ChurnModeActivatedEvent>( e => _churnModeActive = true );
			EventRouter.SubscribeTo<ChurnModeDeactivatedEvent>( e => _churnModeActive = false );
		}

		private int getLocalProcessingThreads()
		{
			var gridClient = ServiceLocator.Get<IGridClient>();
			if( !gridClient.IsLocalProcessingAllowed() )
				return 0;

			var coreSettings = ServiceLocator.Get<CoreSettings>();
			return (int)coreSettings.MaxNumberOfProcessingThreads.Get();
		}

		public int GetMaxNonTimeCriticalThreadsAvailable( int activeLocalTimeCriticalThreads, int activeGridTimeCriticalThreads, int localActiveThreads, int totalActiveThreads, bool isGridTaskRequest )
		{
			var gridClient = ServiceLocator.Get<IGridClient>();

			var totalCapacity = gridClient.GetTotalGridCapacity() + getLocalProcessingThreads();

			var clientSettings = ServiceLocator.Get<ClientSettings>();
			uint specificFastLaneThreads = clientSettings.FastLaneThreads.Get();
			// When the reserved fast lane covers all capacity, no limit is applied.
			if( specificFastLaneThreads >= totalCapacity )
				return int.MaxValue;

			// Churn mode drops the fast-lane reservation, so every thread becomes available to
			// non-urgent work.
			if( _churnModeActive )
				specificFastLaneThreads = 0;
			
			// The request is from a slow lane on a grid node. We can use all the slow-lane
			// threads, and then any fast-lane threads that are currently unused.

			if ( isGridTaskRequest )
			{
				var activeTimeCriticalThreads = activeLocalTimeCriticalThreads + activeGridTimeCriticalThreads;
				// Unsigned arithmetic: for example, with 2 fast-lane threads and 3 active, 2 minus
				// 3 wraps instead of giving -1.
				var usedFastLaneCapacity = specificFastLaneThreads - activeTimeCriticalThreads;
				return (int)( totalCapacity - usedFastLaneCapacity ) - totalActiveThreads;
			}

			// We're only using the local resources of the owning client, so in this case it cannot
			// exceed the client's 'normal' capacity by definition. If any local threads are
			// available after the local slow-lane threads have been maxed out, then the task
			// can run non-time-critical.
			var coreSettings = ServiceLocator.Get<CoreSettings>();
			// Example: 8 threads, 2 fast-lane, 1 active time-critical, 4 local active gives 8 - (2
			// - 1) - 4 = 3.
			return (int)( coreSettings.MaxNumberOfProcessingThreads.Get() - ( specificFastLaneThreads - activeLocalTimeCriticalThreads ) ) - localActiveThreads;
		}
	}
}
