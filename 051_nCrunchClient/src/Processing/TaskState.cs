/*
 * Processing state of a task, stored in a single byte.
 */
namespace nCrunch.Client.Processing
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
