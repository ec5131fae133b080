/*
 * Forwards out-of-band IPC messages to the handler currently set on one ExternalProcess, dropping
 * them when none is set.
 */
namespace nCrunch.Core.ProcessManagement
{
    public class OutOfBandMessageHandler
    {
        private ExternalProcess _process;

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
