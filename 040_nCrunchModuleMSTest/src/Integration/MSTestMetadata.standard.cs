/*
 * Gives the full type names of the MSTest attributes, TestContext and UnitTestOutcome in the
 * Microsoft.VisualStudio.TestTools.UnitTesting namespace. It also gives the
 * Microsoft.VisualStudio.QualityTools.UnitTestFramework assembly name, used when neither newer
 * framework assembly is referenced. MSTest2017Names and MSTest4Names derive from it and replace
 * only the assembly names, the data-driven test names and UsesDataDirectory.
 */
namespace nCrunch.Module.MSTest.Integration
{
    public class MSTestStandardNames : MSTestNames
    {
        public override string Description => "Microsoft.VisualStudio.TestTools.UnitTesting.DescriptionAttribute";

        public override string DataSource => "Microsoft.VisualStudio.TestTools.UnitTesting.DataSourceAttribute";

        public override string DeploymentItem => "Microsoft.VisualStudio.TestTools.UnitTesting.DeploymentItemAttribute";

        public override string ExpectedException => "Microsoft.VisualStudio.TestTools.UnitTesting.ExpectedExceptionAttribute";

        public override string TestClass => "Microsoft.VisualStudio.TestTools.UnitTesting.TestClassAttribute";

        public override string TestMethod => "Microsoft.VisualStudio.TestTools.UnitTesting.TestMethodAttribute";

        /// <summary>
        /// These four contain no dot, so MSTestAttributeIds resolves each of them to id 0 rather
        /// than calling its resolver.
        /// </summary>
        public override string DynamicData => "NotSupportedInThisVersion";

        public override string DataTestMethod => "NotSupportedInThisVersion";

        public override string DataRow => "NotSupportedInThisVersion";

        public override string ITestDataSource => "NotSupportedInThisVersion";

        public override string Ignore => "Microsoft.VisualStudio.TestTools.UnitTesting.IgnoreAttribute";

        public override string Timeout => "Microsoft.VisualStudio.TestTools.UnitTesting.TimeoutAttribute";

        public override string TestCategoryBase => "Microsoft.VisualStudio.TestTools.UnitTesting.TestCategoryBaseAttribute";

        public override string TestProperty => "Microsoft.VisualStudio.TestTools.UnitTesting.TestPropertyAttribute";

        public override string AssemblyInitialize => "Microsoft.VisualStudio.TestTools.UnitTesting.AssemblyInitializeAttribute";

        public override string AssemblyCleanup => "Microsoft.VisualStudio.TestTools.UnitTesting.AssemblyCleanupAttribute";

        public override string ClassInitialize => "Microsoft.VisualStudio.TestTools.UnitTesting.ClassInitializeAttribute";

        public override string ClassCleanup => "Microsoft.VisualStudio.TestTools.UnitTesting.ClassCleanupAttribute";

        public override string TestInitialize => "Microsoft.VisualStudio.TestTools.UnitTesting.TestInitializeAttribute";

        public override string TestCleanup => "Microsoft.VisualStudio.TestTools.UnitTesting.TestCleanupAttribute";

        /// <summary>
        /// Kept as a separate namespace and short name because MSTestReportingTest compares a
        /// parameter type's Namespace and ShortName against them.
        /// </summary>
        public override string TestContextNamespace => "Microsoft.VisualStudio.TestTools.UnitTesting";

        public override string TestContextShortTypeName => "TestContext";

        /// <summary>
        /// MSTestInterceptingContext looks this type up in the framework assembly and parses its
        /// Unknown member for the initial outcome.
        /// </summary>
        public override string UnitTestOutcomeType => "Microsoft.VisualStudio.TestTools.UnitTesting.UnitTestOutcome";

        public override string UnitTestAssemblyFileName => "Microsoft.VisualStudio.QualityTools.UnitTestFramework";

        /// <summary>
        /// Same assembly as UnitTestAssemblyFileName in this set; the newer sets name a separate
        /// extensions assembly.
        /// </summary>
        public override string UnitTestExtensionsAssemblyFileName => "Microsoft.VisualStudio.QualityTools.UnitTestFramework";

        public override string RetryBase => "Microsoft.VisualStudio.TestTools.UnitTesting.RetryBaseAttribute";

        /// <summary>
        /// Static copy of the Timeout value, readable without a names instance; as a non-readonly
        /// static field, any assignment changes it for all callers.
        /// </summary>
        public static string TimeoutAttributeName = "Microsoft.VisualStudio.TestTools.UnitTesting.TimeoutAttribute";
    }
}
