/*
 * Supplies the fully qualified attribute and type names of the Windows Store unit test framework
 * as overrides of MSTestNames, all under the Microsoft.VisualStudio.TestPlatform.UnitTestFramework
 * namespace. Features this framework lacks return marker strings instead of type names.
 */
namespace nCrunch.Module.MSTest.Integration
{
    public class MSTestWindowsStoreNames : MSTestNames
    {
        /// <summary>
        /// Static copy of the same string that Timeout returns, so it can be read without an
        /// instance.
        /// </summary>
        public static string TimeoutAttributeName = "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.TimeoutAttribute";

        /// <summary>
        /// Description, DataSource, DeploymentItem and ExpectedException return the marker
        /// "#NOTAPPLICABLE" instead of an attribute type name.
        /// </summary>
        public override string Description => "#NOTAPPLICABLE";
        public override string DataSource => "#NOTAPPLICABLE";
        public override string DeploymentItem => "#NOTAPPLICABLE";
        public override string ExpectedException => "#NOTAPPLICABLE";
        public override string TestClass => "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.TestClassAttribute";
        public override string TestMethod => "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.TestMethodAttribute";
        public override string Ignore => "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.IgnoreAttribute";
        public override string Timeout => "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.TimeoutAttribute";
        public override string TestCategoryBase => "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.TestCategoryBaseAttribute";
        public override string TestProperty => "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.TestPropertyAttribute";
        public override string AssemblyInitialize => "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.AssemblyInitializeAttribute";
        public override string AssemblyCleanup => "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.AssemblyCleanupAttribute";
        public override string ClassInitialize => "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.ClassInitializeAttribute";
        public override string ClassCleanup => "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.ClassCleanupAttribute";
        public override string TestInitialize => "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.TestInitializeAttribute";
        public override string TestCleanup => "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.TestCleanupAttribute";

        //Data Source Attributes
        public override string DataTestMethod => "NotSupportedInThisVersion";
        /// <summary>
        /// The data-driven and retry entries use a second marker, "NotSupportedInThisVersion",
        /// which differs from "#NOTAPPLICABLE" above, so none of them names an attribute for this
        /// framework.
        /// </summary>
        public override string DynamicData => "NotSupportedInThisVersion";
        public override string DataRow => "NotSupportedInThisVersion";
        public override string ITestDataSource => "NotSupportedInThisVersion";
        public override string RetryBase => "NotSupportedInThisVersion";

        /// <summary>
        /// Unlike its neighbours this property is not an override, so it can be reached only
        /// through a reference typed as this class.
        /// </summary>
        public string TestContextType => "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.TestContext";
        /// <summary>
        /// This namespace plus the short name below, joined with a dot, give the full TestContext
        /// name returned above.
        /// </summary>
        public override string TestContextNamespace => "Microsoft.VisualStudio.TestPlatform.UnitTestFramework";
        public override string TestContextShortTypeName => "TestContext";
        public override string UnitTestOutcomeType => "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.UnitTestOutcome";
        /// <summary>
        /// The core assembly and the extensions assembly share one name here, and it is the same
        /// string as the namespace, so both lookups point to the same assembly.
        /// </summary>
        public override string UnitTestAssemblyFileName => "Microsoft.VisualStudio.TestPlatform.UnitTestFramework";
        public override string UnitTestExtensionsAssemblyFileName => "Microsoft.VisualStudio.TestPlatform.UnitTestFramework";
    }
}
