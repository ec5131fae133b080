/*
 * Outcome of one MSBuild run: a failure flag, messages accumulated one per line, and the captured
 * output.
 */
namespace nCrunch.Core.PlatformTypes.DotNetCore
{
    public class MSBuildInvocationResult
    {
        public bool Failed { get; set; }

        public string Message { get; set; }

        public string TraceOutput { get; set; }
    }
}
