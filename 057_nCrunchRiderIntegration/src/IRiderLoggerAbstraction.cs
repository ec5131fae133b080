/*
 * Minimal logging contract that takes a single message string.
 */
namespace nCrunch.RiderIntegration
{
    public interface IRiderLoggerAbstraction
    {
        public void Log(string message);
    }
}
