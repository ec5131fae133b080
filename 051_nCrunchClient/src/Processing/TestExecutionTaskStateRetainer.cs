/*
 * Holds one state object per test task id until it is retrieved. Storing again for the same id
 * replaces the earlier state.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Containers;

namespace nCrunch.Client.Processing
{
	public class TestExecutionTaskStateRetainer
	{
		private readonly Dictionary<Guid, object> _taskStateByTaskId = new Dictionary<Guid, object>();

		public void StoreStateForTestTask<T>( Guid taskId, T state )
		{
			_taskStateByTaskId[ taskId ] = state;
		}

		public T RetrieveStateForTestTask<T>( Guid taskId )
		{
			var state = _taskStateByTaskId.TryGet( taskId );
			// A found entry is removed, so each stored state is handed out once. A stored null is
			// never removed. A state of another type makes the cast throw InvalidCastException.
			if ( state != null )
				_taskStateByTaskId.Remove( taskId );

			return (T) state;
		}
	}
}
