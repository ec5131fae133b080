/*
 * Supplies MSTest attribute and type names through abstract string properties, so callers look
 * every name up on one object. The static factory picks the Windows Store or the standard name set
 * from a project's referenced assemblies.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.IO;

namespace nCrunch.TestExecution.Frameworks.MSTest
{
	public abstract class MSTestNames
	{
		public abstract string Description { get; }
		public abstract string DataSource { get; }
		public abstract string DeploymentItem { get; }
		public abstract string ExpectedException { get; }
		public abstract string TestClass { get; }
		public abstract string TestMethod { get; }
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
		public abstract string TestContextType { get; }
		public abstract string UnitTestOutcomeType { get; }
		public abstract string UnitTestAssemblyFileName { get; }

		public static MSTestNames GetNamesUsingReferencedAssemblies(IList<FilePath> referencedAssemblies)
		{
			// An instance is built first only to read its assembly file name, and it is returned
			// as is when a reference matches.
			var windowsStoreNames = new MSTestWindowsStoreNames();

			// File names are compared without extensions; if no reference matches, or the list is
			// empty, the standard names are returned.
			var usingWindowsStoreTests = referencedAssemblies.Any(_ => _.HasSameExtensionlessFileName(windowsStoreNames.UnitTestAssemblyFileName));
			if (usingWindowsStoreTests)
				return windowsStoreNames;

			return new MSTestStandardNames();
		}
	}
}
