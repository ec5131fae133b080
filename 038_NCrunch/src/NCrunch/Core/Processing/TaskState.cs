/*
 * Task processing states, stored with byte as the underlying type.
 */
namespace nCrunch.Core.Processing
{
	public enum TaskState : byte
	{
		Unprocessed,
		BeingProcessedButOutOfDate,
		BeingProcessed,
		ProcessingFailed,
		ProcessingSucceeded
	}
}
