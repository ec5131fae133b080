/*
 * Gives the post-build processing tasks their operations on a freshly built assembly. Each
 * operation returns its result for the calling task to store in the build output, instead of
 * writing to that output itself.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.PerformanceTracking;
using nCrunch.TestExecution;

namespace nCrunch.Compiler
{
    /// <summary>
    /// An assembly just built for a component, on which the post-build tasks run.
    /// </summary>
    public interface IBuiltAssembly
    {
        bool AllowPartiallyTrustedCallersAttributeClashExists { get; }

        /// <summary>
        /// The filters come from test frameworks, each of which can keep single methods out of
        /// instrumentation.
        /// </summary>
        InstrumentationOutput Instrument(IInstrumentationFilter[] instrumentationFilters, PerfTracker perfTracker);

        string GenerateSurfaceHash();

        TestFinderDiscoveryResult DiscoverTests(TestFrameworkDescription[] applicableTestFrameworks, ComponentUniqueName testComponentUniqueName);

        /// <summary>
        /// Takes the foreground source paths mapped to their member ids.
        /// </summary>
        AssemblyClassMethodData ExtractClassMethodData(TestFrameworkDescription[] applicableTestFrameworks, IDictionary<FilePath, MemberId> codeFileIDsByForegroundFilePath, bool storeImpactHashes);

        CoverageReportStructure ExtractCoverageReportStructure();

        RdiTypeHandlingStrategyIndex IdentifyRdiTypeHandlingStrategies();
    }
}
