/*
 * Wraps one initialisation task for use in a using block. Construction publishes a started event
 * under a fresh Guid, Update republishes it with a new name, and Dispose publishes completion.
 */
using System;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Initialisation
{
	public class TrackedInitialisationTask : IDisposable
	{
		private Guid taskId;

		public TrackedInitialisationTask(string name)
		{
			taskId = Guid.NewGuid();
			EventRouter.Publish(new InitialisationTaskStartedEvent(taskId, name, null));
		}

		public void Update(string updatedName)
		{
			EventRouter.Publish(new InitialisationTaskStartedEvent(taskId, updatedName, null));
		}

		public void Dispose()
		{
			// Every call republishes completion; the tracker ignores repeats because the Guid is
			// already gone.
			EventRouter.Publish(new InitialisationTaskCompletedEvent(taskId, null));
		}
	}
}
