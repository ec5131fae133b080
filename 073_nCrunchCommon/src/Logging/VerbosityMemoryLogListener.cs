/*
 * Collects log text both from chunks delivered by the shared buffer and from direct Write calls
 * into one builder, with each access done under a lock.
 */
using System.Text;

namespace nCrunch.Common.Logging
{
    public class VerbosityMemoryLogListener : ISharedMemoryLogListener, ILogTarget
    {
        private readonly object _lockHandle = new object();
        private readonly StringBuilder _sb = new StringBuilder();

        public void DataLogged(LogDataChunk chunk)
        {
            lock (_lockHandle)
            {
                _sb.Append(chunk);
            }
        }

        public void Write(LogVerbosity verbosity, string value)
        {
            lock (_lockHandle)
            {
                _sb.AppendLine($"{verbosity}: {value}");
            }
        }

        public string LoggedText
        {
            get
            {
                lock (_lockHandle)
                {
                    return _sb.ToString();
                }
            }
        }

        /// <summary>
        /// Splits the whole text into lines on each call; indexes past the last line are not
        /// checked here.
        /// </summary>
        public string this[int index] => LoggedText.SplitByLineEndings()[index];
    }
}
