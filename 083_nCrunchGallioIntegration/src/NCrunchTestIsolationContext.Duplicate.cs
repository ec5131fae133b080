/*
 * Runs Gallio isolated test tasks in the calling process. The constructor passes the host factory,
 * options and logger to the base context, and InvokeTask ignores the given host and calls the
 * task's Run directly.
 */
using Gallio;
using Gallio.Runtime;
using Gallio.Model.Isolation;
using Gallio.Runtime.Extensibility;
using Gallio.Runtime.Hosting;
using Gallio.Runtime.Logging;

namespace nCrunch.GallioIntegration
{
    public class NCrunchTestIsolationContext : HostedTestIsolationContext
    {
        public NCrunchTestIsolationContext(IHostFactory hostFactory, TestIsolationOptions testIsolationOptions, ILogger logger)
            : base(hostFactory, testIsolationOptions, logger)
        {
        }

        protected override object InvokeTask<TIsolatedTask>(IHost host, TIsolatedTask isolatedTask, object[] args)
        {
           return isolatedTask.Run(args);
        }
    }
}
