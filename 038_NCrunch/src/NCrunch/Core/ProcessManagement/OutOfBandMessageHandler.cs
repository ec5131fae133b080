/*
 * Forwards each out-of-band message to the wrapped process's current handler delegate, and drops
 * it when no handler is set.
 */
namespace nCrunch.Core.ProcessManagement
{
    public class OutOfBandMessageHandler
    {
        private readonly ExternalProcess _process;

        public OutOfBandMessageHandler(ExternalProcess process)
        {
            _process = process;
        }

        public void HandleOutOfBandMessage(object message)
        {
            _process.OutOfBandMessageHandler?.Invoke(message);
        }
    }
}
