/*
 * Keeps recent log strings in memory, dropping the oldest once their total character count reaches
 * a limit, and returns them joined as one text under the key "LogData".
 */
using System.Collections.Generic;
using System.Text;

namespace nCrunch.Core
{
	public class RollingLogDataContainer
	{
		private readonly LinkedList<string> _entries;
		private readonly int _maxSize;
		private int _currentSize;

		private readonly object _lockHandle = new object();

		public RollingLogDataContainer(int maxSize)
		{
			_maxSize = maxSize;
			_entries = new LinkedList<string>();
		}

		public void LogData(string data)
		{
			lock (_lockHandle)
			{
				_currentSize += data.Length;

				// The new entry is counted before eviction. With a limit of 10 holding "abcd" and
				// "efgh", logging "ij" reaches 10 and drops "abcd". An entry longer than the limit
				// still gets stored, after everything older is cleared.
				while (_currentSize >= _maxSize && _entries.Count > 0)
				{
					_currentSize -= _entries.First.Value.Length;
					_entries.RemoveFirst();
				}

				_entries.AddLast(data);
			}
		}

		public IDictionary<string, string> GetEntries()
		{
			var result = new Dictionary<string, string>();

			var sb = new StringBuilder();
			lock (_lockHandle)
			{
				foreach (var line in _entries)
				{
					sb.AppendLine(line);
				}
			}

			result.Add("LogData", sb.ToString());
			return result;
		}
	}
}
