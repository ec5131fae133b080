using nCrunch.Common.Serialization;

namespace nCrunch.Compiler.CapacityAllocation
{
    /// <summary>
    /// Describes an object which is capable of receiving some tasks to process in background.
    /// </summary>
    /// <remarks>
    /// This object is obtained from compilation and transient services
    /// to give them a way to dispatch their time-consuming tasks to asynchronous invocation.
    /// </remarks>
    public interface IBackgroundTaskProcessor
    {
        /// <summary>
        /// Requests the task takers to process additional backlog.
        /// </summary>
        /// <param name="requestedCapacity">The capacity the caller would like to allocate for invoking its time-consuming code.</param>
        /// <returns>The free capacity given to the requesting side; releasing it hands it back.</returns>
        /// <remarks>
        /// <para>Caller is responsible for checking the returned capacity.
        /// If it's less than the requested one, the remains should be invoked inline.</para>
        /// </remarks>
        IReservedCapacity TryReserveCapacity(int requestedCapacity);

        /// <summary>
        /// Releases the allocated capacity.
        /// </summary>
        /// <param name="capacity">The capacity to be released.</param>
        void ReleaseCapacity(int capacity);
    }
}
