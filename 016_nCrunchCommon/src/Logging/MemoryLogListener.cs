/*
 * Collects shared-memory chunks and directly written lines into one text, locking because chunks
 * arrive on a listener thread while LoggedText may be read from another.
 */
using System.Text;

namespace nCrunch.Common.Logging
{
	public class MemoryLogListener : ILogTarget, ISharedMemoryLogListener
	{
		private readonly object _lockHandle = new object();
		private readonly StringBuilder _sb = new StringBuilder();

		public void DataLogged(LogDataChunk chunk)
		{
			lock (_lockHandle)
			{
				_sb.Append(chunk.ToString());
			}
		}

		public void Write(LogVerbosity verbosity, string value)
		{
			lock (_lockHandle)
			{
				_sb.AppendLine(value);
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
	}
}
