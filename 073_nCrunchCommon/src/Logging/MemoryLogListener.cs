/*
 * Gathers everything it receives, both shared-memory chunks and direct log writes, into one
 * StringBuilder guarded by a lock, so LoggedText returns all the text collected so far.
 */
namespace nCrunch.Common.Logging
{
    using System.Text;

    public class MemoryLogListener : ISharedMemoryLogListener, ILogTarget
    {
        private readonly object _lockHandle = new object();
        private readonly StringBuilder _sb = new StringBuilder();

        public void DataLogged(LogDataChunk chunk)
        {
            lock (_lockHandle)
                _sb.Append(chunk.ToString());
        }

        public void Write(LogVerbosity verbosity, string value)
        {
            lock (_lockHandle)
                _sb.AppendLine(value);
        }

        public string LoggedText
        {
            get
            {
                lock (_lockHandle)
                    return _sb.ToString();
            }
        }
    }
}
