/*
 * User-facing messages for tests whose data cannot be reported or moved under static analysis.
 */
namespace nCrunch.Module.MSTest.Integration
{
    public static class MSTestConsts 
    {
        /// <summary>
        /// Attached as the Notation of tests whose cases are produced at run time, through dynamic
        /// data or a custom data source.
        /// </summary>
        public const string StaticAnalysisLimitationNotation = "NCrunch: The test cases for this test cannot be reported individually by NCrunch because the Framework Utilisation Type for MSTest has been set to StaticAnalysis.  StaticAnalysis gives better performance for test case discovery under NCrunch, but it does not support reporting of individual test cases that have been dynamically created using a run-time environment.  To report these test cases individually, please change your Framework Utilisation Type for MSTest to 'DynamicAnalysis'.";
        /// <summary>
        /// Messages for a System.Type or an array value that cannot be carried from statically read
        /// metadata into the running test; each names the dynamic-analysis setting to switch to.
        /// </summary>
        public const string TypeTransferError = "Unable to transfer System.Type from a statically analysed domain into a dynamic runtime domain.  Please change your 'Framework utilisation type for MSTest' setting to 'UseDynamicAnalysis' to run this test.";
        public const string ArrayTransferError = "Unable to transfer an Array from a statically analysed domain into a dynamic runtime domain.  Please change your 'Framework utilisation type for MSTest' setting to 'UseDynamicAnalysis' to run this test.";
    }
}
