/*
 * Supplies Gallio with NCrunchTestIsolationContext instances. The constructor stores a non-null
 * host factory, and CreateContextImpl builds each context from that factory plus the caller's
 * options and logger.
 */
using System;
using Gallio;
using Gallio.Runtime;
using Gallio.Model.Isolation;
using Gallio.Runtime.Extensibility;
using Gallio.Runtime.Hosting;
using Gallio.Runtime.Logging;

namespace nCrunch.GallioIntegration
{
    public partial class NCrunchTestIsolationProvider : BaseTestIsolationProvider
    {
        /// <summary>
        /// Creates the test isolation provider.
        /// </summary>
        /// <param name="hostFactory">The host factory.</param>
        public NCrunchTestIsolationProvider(IHostFactory hostFactory)
        {
            // Null is rejected up front, so every context created later receives a non-null
            // factory.
            if (hostFactory == null)
                throw new ArgumentNullException(@"hostFactory");

            this.hostFactory = hostFactory;
        }

        /// <inheritdoc />
        protected override ITestIsolationContext CreateContextImpl(TestIsolationOptions testIsolationOptions, ILogger logger)
        {
            // Each call returns a new context, and all of them share the one stored host factory.
            return new NCrunchTestIsolationContext(hostFactory, testIsolationOptions, logger);
        }
    }
}
