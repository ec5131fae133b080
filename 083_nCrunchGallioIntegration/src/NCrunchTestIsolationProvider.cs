/*
 * Builds NCrunchTestIsolationContext instances, passing the host factory kept from construction
 * plus each call's options and logger into a new context.
 */
using System;
using Gallio.Model.Isolation;
using Gallio.Runtime.Hosting;
using Gallio.Runtime.Logging;

namespace nCrunch.GallioIntegration
{
    public class NCrunchTestIsolationProvider : BaseTestIsolationProvider
    {
        private readonly IHostFactory hostFactory;

        public NCrunchTestIsolationProvider(IHostFactory hostFactory)
        {
            // Failing fast here means every context created later gets a non-null factory.
            if (hostFactory == null) throw new ArgumentNullException("hostFactory");
            this.hostFactory = hostFactory;
        }

        protected override ITestIsolationContext CreateContextImpl(TestIsolationOptions testIsolationOptions, ILogger logger)
        {
            return new NCrunchTestIsolationContext(hostFactory, testIsolationOptions, logger);
        }
    }
}
