/*
 * Supplies Gallio with an isolation provider whose contexts run each isolated task inline. The
 * provider keeps the host factory it was given and hands it, with each call's options and logger,
 * to a new context.
 */
namespace nCrunch.GallioIntegration {

    using System;

    // Type: nCrunch.GallioIntegration.NCrunchTestIsolationContext
    public class NCrunchTestIsolationContext : Gallio.Model.Isolation.HostedTestIsolationContext {

        /// <summary>
        /// Ignores the host argument and calls the task's Run on the current thread with the given
        /// arguments, returning its result.
        /// </summary>
        protected override object InvokeTask<TIsolatedTask>(Gallio.Runtime.Hosting.IHost host, TIsolatedTask isolatedTask, object[] args) {
            return isolatedTask.Run(args);
        }

        public NCrunchTestIsolationContext(Gallio.Runtime.Hosting.IHostFactory hostFactory, Gallio.Model.Isolation.TestIsolationOptions testIsolationOptions, Gallio.Runtime.Logging.ILogger logger)
            : base(hostFactory, testIsolationOptions, logger) {
        }
    }

    // Type: nCrunch.GallioIntegration.NCrunchTestIsolationProvider
    public class NCrunchTestIsolationProvider : Gallio.Model.Isolation.BaseTestIsolationProvider {

        /// <summary>
        /// Shared by every context this provider creates.
        /// </summary>
        private readonly Gallio.Runtime.Hosting.IHostFactory hostFactory;

        protected override Gallio.Model.Isolation.ITestIsolationContext CreateContextImpl(Gallio.Model.Isolation.TestIsolationOptions testIsolationOptions, Gallio.Runtime.Logging.ILogger logger) {
            return new NCrunchTestIsolationContext(hostFactory, testIsolationOptions, logger);
        }

        public NCrunchTestIsolationProvider(Gallio.Runtime.Hosting.IHostFactory hostFactory) {
            // Rejecting null here means no context is ever built with a null host factory.
            if (hostFactory == null)
                throw new ArgumentNullException("hostFactory");
            this.hostFactory = hostFactory;
        }
    }
}
