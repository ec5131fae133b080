/*
 * Supplies the type and assembly names used when a project references the
 * Microsoft.VisualStudio.TestPlatform.TestFramework assembly, giving real type names for the
 * data-driven test attributes and reporting UsesDataDirectory as false.
 */
namespace nCrunch.Module.MSTest.Integration
{
    public class MSTest2017Names : MSTestStandardNames
	{
        public override string UnitTestAssemblyFileName => "Microsoft.VisualStudio.TestPlatform.TestFramework";
        public override string UnitTestExtensionsAssemblyFileName => "Microsoft.VisualStudio.TestPlatform.TestFramework.Extensions";
        public override string DataTestMethod => "Microsoft.VisualStudio.TestTools.UnitTesting.DataTestMethodAttribute";
        public override string DynamicData => "Microsoft.VisualStudio.TestTools.UnitTesting.DynamicDataAttribute";
        public override string DataRow => "Microsoft.VisualStudio.TestTools.UnitTesting.DataRowAttribute";
        public override string ITestDataSource => "Microsoft.VisualStudio.TestTools.UnitTesting.ITestDataSource";
        /// <summary>
        /// MSTest4Names inherits this false value, while the base MSTestNames returns true.
        /// </summary>
        public override bool UsesDataDirectory { get => false; }
    }
}
