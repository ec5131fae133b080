/*
 * Describes MSTest to the test engine: the framework assemblies it recognises, the attributes
 * whose presence affects all tests in a fixture, the runtime environments, and the discoverers per
 * platform. On platforms using MSTest deployment directories it supplies a unique TestResults
 * directory to clean up and an Out working directory inside it. It also picks the TestContext
 * names for the dynamic proxy according to the test framework assembly the project references.
 */
using System;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.ModuleManagement;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;
using nCrunch.Common.IO;
using nCrunch.TestExecution.PlatformTypes;
using nCrunch.Compiler;
using nCrunch.Module.MSTest.Integration;
using nCrunch.Compiler.PlatformTypes;
using nCrunch.Compiler.Cil.Types;

namespace nCrunch.Module.MSTest
{
	public class MSTestFramework : TestFramework
	{
        private const string _frameworkName = "MSTest";


        /// <summary>
        /// A new GUID makes each call return a different directory under the solution, so the
        /// working directory lies inside it only when GetCustomWorkingDirectory is given this same
        /// result.
        /// </summary>
        public override DirectoryPath GetDirectoryToCleanUpOnTermination(IBuildPlatformType platformType, DirectoryPath solutionDirectory)
        {
            if(platformType.UsesMSTestDeploymentDirectories)
                return DirectoryPath.FromDirectory(solutionDirectory, "TestResults\\"+Guid.NewGuid());

            return null;
		}

		/// <summary>
		/// Given &lt;solution&gt;\TestResults\&lt;guid&gt;, this yields
		/// &lt;solution&gt;\TestResults\&lt;guid&gt;\Out; platforms without MSTest deployment
		/// directories get null from both methods.
		/// </summary>
		public override DirectoryPath GetCustomWorkingDirectory(IBuildPlatformType platformType, DirectoryPath directoryToCleanUpOnTermination)
        {
            if(platformType.UsesMSTestDeploymentDirectories)
                return DirectoryPath.FromDirectory(directoryToCleanUpOnTermination, "Out");

            return null;
        }

        public override TestFrameworkDescription GetDescription()
		{
			// Classic .NET gets both a dynamic and a static discoverer, while .NET Core gets only
			// the dynamic one.
			return new TestFrameworkDescription
			{
                FrameworkAssemblyNames = new[]
                {
                    new TestFrameworkAssemblyName("Microsoft.VisualStudio.QualityTools.UnitTestFramework", null, null),
                    new TestFrameworkAssemblyName("Microsoft.VisualStudio.TestPlatform.UnitTestFramework", null, null),
                    new TestFrameworkAssemblyName("Microsoft.VisualStudio.TestPlatform.TestFramework", null, null),
                    new TestFrameworkAssemblyName("MSTest.TestFramework", null, null)
                },

                AttributeTypeIdsAffectingAllTestsInFixture = new[] {
                                                                     CilTypeIdGenerator.GenerateTypeId("Microsoft.VisualStudio.TestTools.UnitTesting","ClassInitializeAttribute"),
                                                                     CilTypeIdGenerator.GenerateTypeId("Microsoft.VisualStudio.TestTools.UnitTesting","ClassCleanupAttribute"),
                                                                     CilTypeIdGenerator.GenerateTypeId("Microsoft.VisualStudio.TestTools.UnitTesting","TestInitializeAttribute"),
                                                                     CilTypeIdGenerator.GenerateTypeId("Microsoft.VisualStudio.TestTools.UnitTesting","TestCleanupAttribute")
                                                                   },

                FrameworkName = _frameworkName,

                RuntimeEnvironments = new[]
				{
                    TestFrameworkRuntimeEnvironmentReference.CreateForDotNetClassic<MSTestFrameworkRuntimeEnvironment>(),
					TestFrameworkRuntimeEnvironmentReference.CreateForDotNetCore<MSTestFrameworkRuntimeEnvironment>()
				},

				Discoverers = new[]
				{
                    TestFrameworkDiscovererReference.CreateForDotNetClassic<MSTestDynamicDiscoverer>(TestDiscoveryMode.DynamicAnalysis),
					TestFrameworkDiscovererReference.CreateForDotNetClassic<MSTestCilDiscoverer>(TestDiscoveryMode.StaticAnalysis),
                    TestFrameworkDiscovererReference.CreateForDotNetCore<MSTestDynamicDiscoverer>(TestDiscoveryMode.DynamicAnalysis)
				}
			};
        }

        /// <summary>
        /// Checks the references in order: MSTest.TestFramework.Extensions selects MSTest4Names,
        /// Microsoft.VisualStudio.TestPlatform.TestFramework.Extensions selects MSTest2017Names,
        /// and Microsoft.VisualStudio.QualityTools.UnitTestFramework keeps the standard names. The
        /// first match wins, and file extensions are ignored when comparing names.
        /// </summary>
        public override DynamicProxyInfo[] GetDynamicProxiesRequired(IBuildPlatformType platformType, FilePath[] referencedAssemblies)
        {
            var mstestNames = new MSTestStandardNames();
            var testContextNamespace = mstestNames.TestContextNamespace;
            var testContextShortTypeName = mstestNames.TestContextShortTypeName;

            var extensionAssemblyForm = referencedAssemblies.FirstOrDefault(a => a.HasSameExtensionlessFileName("MSTest.TestFramework.Extensions"));

            if(extensionAssemblyForm != null)
            {
                var names = new MSTest4Names();
                testContextNamespace = names.TestContextNamespace;
                testContextShortTypeName = names.TestContextShortTypeName;                        
            }
            else
            {
                extensionAssemblyForm = referencedAssemblies.FirstOrDefault(a => a.HasSameExtensionlessFileName("Microsoft.VisualStudio.TestPlatform.TestFramework.Extensions"));

                if(extensionAssemblyForm != null)
                {
                    var names = new MSTest2017Names();
                    testContextNamespace = names.TestContextNamespace;
                    testContextShortTypeName = names.TestContextShortTypeName;
                }
                else
                {
                    extensionAssemblyForm = referencedAssemblies.FirstOrDefault(a => a.HasSameExtensionlessFileName("Microsoft.VisualStudio.QualityTools.UnitTestFramework"));
                }                
            }

            if(extensionAssemblyForm != null)
            {
                // The proxy pairs that assembly's TestContext type with MSTestContext, which is
                // loaded from the runtime assembly path the platform maps this module's assembly
                // to.
                var builtinTypeReference = new ModuleTypeReference(platformType.GetRuntimeAssemblyPath(typeof(MSTestContext).Assembly.GetLocationOnDisk()), typeof(MSTestContext).FullName);
                return new[] { new DynamicProxyInfo(extensionAssemblyForm, testContextNamespace, testContextShortTypeName, builtinTypeReference, _frameworkName, platformType.PlatformType) };
            }

            // When none of the three assemblies is referenced, an empty array is returned rather
            // than null.
            return new DynamicProxyInfo[0];
        }
    }
}
