/*
 * Supplies an MSTestNames set in which each test attribute and support type maps to its full type
 * name under the Microsoft.VisualStudio.TestPlatform.UnitTestFramework namespace. Four members
 * return the marker "#NOTAPPLICABLE" instead of a type name. The three data-row members return a
 * different marker, "NotSupportedInThisVersion". Every value is a fixed string literal, so the
 * members hold no state and can be read in any order.
 */
namespace nCrunch.Module.MSTest.Integration
{
    public class MSTestWindowsStoreNames : MSTestNames
    {
        /// <summary>
        /// Description, DataSource, DeploymentItem and ExpectedException all return this same
        /// marker, so code that reads them cannot tell the four apart by value.
        /// </summary>
        public override string Description
        {
            get { return "#NOTAPPLICABLE"; }
        }

        public override string DataSource
        {
            get { return "#NOTAPPLICABLE"; }
        }

        public override string DeploymentItem
        {
            get { return "#NOTAPPLICABLE"; }
        }

        public override string ExpectedException
        {
            get { return "#NOTAPPLICABLE"; }
        }

        public override string TestClass
        {
            // Each attribute name from here to TestCleanup follows one pattern: the framework
            // namespace, a dot, then the attribute class name with its Attribute suffix.
            get { return "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.TestClassAttribute"; }
        }

        public override string TestMethod
        {
            get { return "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.TestMethodAttribute"; }
        }

        public override string Ignore
        {
            get { return "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.IgnoreAttribute"; }
        }

        public override string Timeout
        {

            // This value must match the static TimeoutAttributeName field at the end of the class,
            // or the two will disagree.
            get
            {
                return "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.TimeoutAttribute";
            }
        }

        public override string TestCategoryBase
        {
            get { return "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.TestCategoryBaseAttribute"; }
        }

        public override string TestProperty
        {
            get { return "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.TestPropertyAttribute"; }
        }

        public override string AssemblyInitialize
        {
            get { return "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.AssemblyInitializeAttribute"; }
        }

        public override string AssemblyCleanup
        {
            get { return "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.AssemblyCleanupAttribute"; }
        }

        public override string ClassInitialize
        {
            get { return "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.ClassInitializeAttribute"; }
        }

        public override string ClassCleanup
        {
            get { return "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.ClassCleanupAttribute"; }
        }

        public override string TestInitialize
        {
            get { return "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.TestInitializeAttribute"; }
        }

        public override string TestCleanup
        {
            get { return "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.TestCleanupAttribute"; }
        }

        public override string DataTestMethod
        {
            get
            {
                // DataTestMethod, DynamicData and DataRow share this marker, which differs from
                // the "#NOTAPPLICABLE" marker used above.
                return "NotSupportedInThisVersion";
            }
        }

        public override string DynamicData
        {

            get
            {
                return "NotSupportedInThisVersion";
            }
        }

        public override string DataRow
        {
            get
            {
                return "NotSupportedInThisVersion";
            }
        }

        public override string TestContextType
        {
            // TestContext and UnitTestOutcome carry no Attribute suffix.
            get { return "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.TestContext"; }
        }

        public override string UnitTestOutcomeType
        {
            get { return "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.UnitTestOutcome"; }
        }

        public override string UnitTestAssemblyFileName
        {
            // This is the bare namespace prefix shared by every other name here, with no file
            // extension added.
            get { return "Microsoft.VisualStudio.TestPlatform.UnitTestFramework"; }
        }

        /// <summary>
        /// Static copy of the Timeout value, readable without an instance. It is a settable field,
        /// so assigning to it leaves what Timeout returns unchanged.
        /// </summary>
        public static string TimeoutAttributeName = "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.TimeoutAttribute";
    }
}
