/*
 * TextWriter that forwards whole lines to the logger and drops single-character writes.
 */
using System.IO;
using System.Text;
using nCrunch.Common.Logging;

namespace nCrunch.Module.NUnit3.Integration
{
	public class NUnit3LogWriter : TextWriter
	{
		public override Encoding Encoding => Encoding.UTF8;

		public override void WriteLine(string line)
		{
			Logger.LogLine(line);
		}

		public override void WriteLine(string line, params object[] args)
		{
			Logger.LogLine(line, args);
		}

		/// <summary>
		/// Discarding characters means only the WriteLine overloads reach the log.
		/// </summary>
		public override void Write(char value)
		{
		}
	}
}
