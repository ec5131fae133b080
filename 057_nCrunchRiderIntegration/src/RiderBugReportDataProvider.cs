using System.Collections.Generic;
using System.Text;
using nCrunch.Common.IO;
using nCrunch.Core;

namespace nCrunch.RiderIntegration
{
	public class RiderBugReportDataProvider : IBugReportDataProvider
	{
		public IDictionary<string, string> GetBugReportEntries()
		{
			var riderLogDir = System.Environment.GetEnvironmentVariable("RESHARPER_HOST_LOG_DIR");
			if (riderLogDir != null)
			{
				var logFile = DirectoryPath.FromAbsolutePath(riderLogDir).GetFile("idea.log");

				if (logFile.Exists())
				{
					return new Dictionary<string, string>
					{
						{ "RiderLogDirectory", riderLogDir },
						{ "IdeaLog", logFile.ReadContentAsString(Encoding.UTF8) }
					};
				}
			}
			
			// This runs when the variable is unset or idea.log is missing. The directory entry is
			// then null, or the path that had no log.
			return new Dictionary<string, string>
			{
				{ "RiderLogDirectory", riderLogDir },
				{ "IdeaLog", "No log found." }
			};
		}
	}
}
