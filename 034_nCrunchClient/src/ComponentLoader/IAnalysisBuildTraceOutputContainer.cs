/*
 * Declares one method that stores a component's trace text.
 */
namespace nCrunch.Client.ComponentLoader
{
    public interface IAnalysisBuildTraceOutputContainer
    {
        void StoreProjectLoadTraceData(string component, string traceData);
    }
}
