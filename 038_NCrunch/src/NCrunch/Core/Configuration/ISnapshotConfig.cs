/*
 * Declares solution-wide snapshot options: engine modes, grid node addresses, parallel execution
 * switches, extra files, a cache storage path, a per-framework choice of how each test framework
 * is used, and a set of metric exclusions.
 */
using System.Collections.Generic;
using nCrunch.Common.Logging;

namespace nCrunch.Core.Configuration
{
    /// <summary>
    /// UseStaticAnalysis is the zero member, so an unset field of this type reads as static
    /// analysis.
    /// </summary>
    public enum TestFrameworkUtilisationType
    {
        UseStaticAnalysis,
        UseDynamicAnalysis,
        Disabled
    }

    public interface ISnapshotConfig
    {
        void Dispose();
        bool IsConfigFileReadOnly();
        string[] EngineModes { get; set; }
        GridServerReference[] GridNodeAddresses { get; set; }
        void LoadFromFile();
        bool AllowParallelTestExecution { get; set; }
        bool AllowTestsToRunInParallelWithThemselves { get; set; }
        bool InferProjectReferencesUsingAssemblyNames { get; set; }
        int FileVersion { get; set; }
        string[] AdditionalFilesToInclude { get; set; }
        string[] AdditionalFilesForGridProcessing { get; set; }
        TestFrameworkUtilisationType FrameworkUtilisationTypeForGallio { get; set; }
        TestFrameworkUtilisationType FrameworkUtilisationTypeForNUnit { get; set; }
        TestFrameworkUtilisationType FrameworkUtilisationTypeForMSpec { get; set; }
        TestFrameworkUtilisationType FrameworkUtilisationTypeForMSTest { get; set; }
        TestFrameworkUtilisationType FrameworkUtilisationTypeForXUnit2 { get; set; }
        /// <summary>
        /// Add and remove take whole collections, while HasMetricExclusion checks a single string.
        /// </summary>
        void AddMetricsExclusions(IEnumerable<string> exclusionsToAdd);
        void RemoveMetricsExclusions(IEnumerable<string> exclusionsToRemove);
        bool HasMetricExclusion(string exclusionToTestFor);
        string NCrunchCacheStoragePath { get; set; }
    }
}
