namespace nCrunch.Common.Ipc
{
    /// <summary>
    /// The task runner's side of an IPC connection: turns each request into a call on the hosted
    /// objects and returns the serialized result.
    /// </summary>
    public interface IIpcMessageProcessor
    {
        byte[] ProcessMessageReturningResult(byte[] data);

        /// <summary>
        /// Sends a result back to the caller before the call in progress has returned, for work
        /// that may never return (such as a test that hangs until the process is ended).
        /// </summary>
        void ForceResultBackThroughPipe(object result);
    }
}
