/*
 * Hosted isolation context whose task invocation runs each isolated task in the current process.
 */
using Gallio.Model.Isolation;
using Gallio.Runtime.Hosting;
using Gallio.Runtime.Logging;

namespace nCrunch.GallioIntegration
{
    public class NCrunchTestIsolationContext : HostedTestIsolationContext
    {
        public NCrunchTestIsolationContext(IHostFactory hostFactory, TestIsolationOptions testIsolationOptions, ILogger logger) : 
            base(hostFactory, testIsolationOptions, logger) {}

        protected override object InvokeTask<TIsolatedTask>(IHost host, TIsolatedTask isolatedTask, object[] args)
        {
                // The host argument goes unused; Run's result is returned unchanged and its
                // exceptions propagate to the caller.
                return isolatedTask.Run(args);
        }
    }
}
