/*
 * Reuses every 2017 type name and changes only the two framework assembly file names.
 */
namespace nCrunch.Module.MSTest.Integration
{
    public class MSTest4Names : MSTest2017Names
	{
        public override string UnitTestAssemblyFileName => "MSTest.TestFramework";
        public override string UnitTestExtensionsAssemblyFileName => "MSTest.TestFramework.Extensions";
    }
}
