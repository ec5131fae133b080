namespace nCrunch.Common
{
	public partial class CommonLogger
	{
		/// <summary>
		/// Writes the line as given, without the time and thread prefix LogLine adds, for
		/// subclasses that format lines themselves.
		/// </summary>
		protected void doLogLine(Logging.LogVerbosity verbosity, string line)
		{
			logLine(verbosity, line);
		}
	}
}
