/*
 * Contract for a sink that receives string values, each tagged with a LogVerbosity level.
 */
namespace nCrunch.Common.Logging
{
    public interface ILogTarget
    {
        void Write(LogVerbosity verbosity, string value);
    }
}
