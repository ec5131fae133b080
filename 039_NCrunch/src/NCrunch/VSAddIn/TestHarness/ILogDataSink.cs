/*
 * Declares a one-method contract for receiving log output as text.
 */
namespace nCrunch.VSAddIn.TestHarness
{
    public interface ILogDataSink
    {
        void LogData(string data);
    }
}
