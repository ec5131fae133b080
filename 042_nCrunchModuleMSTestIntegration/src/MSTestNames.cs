/*
 * Abstract set of the full type names and assembly file names for one MSTest flavour. Concrete
 * subclasses supply the values, and GetNamesUsingReferencedAssemblies picks which subclass applies
 * from the referenced assembly files.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.IO;

namespace nCrunch.Module.MSTest.Integration
{
	public abstract class MSTestNames
	{
		public abstract string Description { get; }
		public abstract string DataSource { get; }
		public abstract string DeploymentItem { get; }
		public abstract string ExpectedException { get; }
		public abstract string TestClass { get; }
		public abstract string TestMethod { get; }
		public abstract string DynamicData { get; }
		public abstract string DataTestMethod { get; }
		public abstract string DataRow { get; }
		public abstract string ITestDataSource { get; }
		public abstract string Ignore { get; }
		public abstract string Timeout { get; }
		public abstract string TestCategoryBase { get; }
		public abstract string TestProperty { get; }
		public abstract string AssemblyInitialize { get; }
		public abstract string AssemblyCleanup { get; }
		public abstract string ClassInitialize { get; }
		public abstract string ClassCleanup { get; }
		public abstract string TestInitialize { get; }
		public abstract string TestCleanup { get; }
		/// <summary>
		/// The TestContext type is given as a namespace and a short type name separately, not as
		/// one full name.
		/// </summary>
		public abstract string TestContextNamespace { get; }
		public abstract string TestContextShortTypeName { get; }
		public abstract string UnitTestOutcomeType { get; }
		public abstract string UnitTestAssemblyFileName { get; }
		public abstract string UnitTestExtensionsAssemblyFileName { get; }
		public abstract string RetryBase { get; }

		public static MSTestNames GetNamesUsingReferencedAssemblies(IList<FilePath> referencedAssemblies)
		{
			// Flavours are checked in order: MSTest4Names first, then MSTest2017Names, with
			// MSTestStandardNames as the fallback. If both framework assemblies are referenced,
			// MSTest4 wins.
			var mstest4Names = new MSTest4Names();

			// Matching compares file names without their extensions, so a path ending in ".dll"
			// matches the bare assembly name.
			if (referencedAssemblies.Any(r => r.HasSameExtensionlessFileName(mstest4Names.UnitTestAssemblyFileName)))
				return mstest4Names;

			var mstest2017Names = new MSTest2017Names();

			if (referencedAssemblies.Any(r => r.HasSameExtensionlessFileName(mstest2017Names.UnitTestAssemblyFileName)))
				return mstest2017Names;

			return new MSTestStandardNames();
		}

		/// <summary>
		/// Defaults to true; a subclass may override it.
		/// </summary>
		public virtual bool UsesDataDirectory => true;
	}
}
