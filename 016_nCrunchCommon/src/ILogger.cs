/*
 * Declares logging calls in pairs, one taking an explicit LogVerbosity and one without it. The
 * formatted overloads take params arguments, and GoDeaf is a separate call.
 */
namespace nCrunch.Common.Logging
{
    public interface ILogger
    {
        void LogLine(LogVerbosity verbosity, string line);
        void LogLine(LogVerbosity verbosity, string formattedLine, params object[] parameters);
        void LogBareLine(LogVerbosity verbosity, string line);
        
        void LogLine(string line);
        void LogLine(string formattedLine, params object[] parameters);
        void LogBareLine(string line);

        void GoDeaf();
    }   
}
