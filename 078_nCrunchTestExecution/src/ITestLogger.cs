/*
 * Contract for reading back and resetting text a logger has accumulated.
 */
namespace nCrunch.TestExecution
{
    public interface ITestLogger
    {
        string GetLoggedData();
        void ClearLoggedData();
    }
}
