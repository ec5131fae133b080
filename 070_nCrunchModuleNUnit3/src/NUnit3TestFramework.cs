/*
 * Describes NUnit 3 to the test engine and requests the dynamic proxy its runner needs.
 * GetDescription names the NUnit.Framework assembly and the setup and teardown attributes listed
 * as affecting all tests in a fixture. It also lists the classic .NET and .NET Core runtime
 * environments and discoverers, all using NUnit3FrameworkRuntimeEnvironment.
 * GetDynamicProxiesRequired requests a proxy of System.Web.UI.ICallbackEventHandler, taken from
 * the project's nunit.framework reference and backed by NUnit3CallbackProxy. FrameworkController
 * later wraps its handlers in that proxy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.PlatformTypes;
using nCrunch.Module.NUnit3.Integration;
using nCrunch.TestExecution;
using nCrunch.TestExecution.PlatformTypes;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.NUnit3
{
	public class NUnit3TestFramework : TestFramework
	{
		/// <summary>
		/// Shared by the description and the proxy info, so both report the same framework name.
		/// </summary>
		private string _frameworkName = "NUnit3";

        public override TestFrameworkDescription GetDescription()
		{
            var description = new TestFrameworkDescription();
            description.FrameworkAssemblyNames = new[] { new TestFrameworkAssemblyName("NUnit.Framework",  new Version(3, 0)) };
            description.FrameworkName = _frameworkName;
            // Type ids are generated from namespace and type name. They cover both the older
            // TestFixtureSetUp/TearDown names and the OneTime ones.
            description.AttributeTypeIdsAffectingAllTestsInFixture = new[]
			                                                         {
				                                                         CilTypeIdGenerator.GenerateTypeId("NUnit.Framework", "TestFixtureSetUpAttribute"),
				                                                         CilTypeIdGenerator.GenerateTypeId("NUnit.Framework", "TestFixtureTearDownAttribute"),
				                                                         CilTypeIdGenerator.GenerateTypeId("NUnit.Framework", "SetUpAttribute"),
				                                                         CilTypeIdGenerator.GenerateTypeId("NUnit.Framework", "TearDownAttribute"),
				                                                         CilTypeIdGenerator.GenerateTypeId("NUnit.Framework", "OneTimeSetUpAttribute"),
				                                                         CilTypeIdGenerator.GenerateTypeId("NUnit.Framework", "OneTimeTearDownAttribute")
			                                                         };
            description.RuntimeEnvironments = new[]
			                           {
				                           TestFrameworkRuntimeEnvironmentReference.CreateForDotNetClassic<NUnit3FrameworkRuntimeEnvironment>(),
				                           TestFrameworkRuntimeEnvironmentReference.CreateForDotNetCore<NUnit3FrameworkRuntimeEnvironment>()
			                           };
            // Tests are discovered by exploring the loaded assembly with NUnit in the task runner
            // (dynamic analysis) on classic .NET and on .NET Core, as the runtime environments above.
            description.Discoverers = new[]
                                      {
	                                      TestFrameworkDiscovererReference.CreateForDotNetClassic<NUnit3FrameworkRuntimeEnvironment>(TestDiscoveryMode.DynamicAnalysis),
	                                      TestFrameworkDiscovererReference.CreateForDotNetCore<NUnit3FrameworkRuntimeEnvironment>(TestDiscoveryMode.DynamicAnalysis)
                                      };
            return description;
		}

		public override DynamicProxyInfo[] GetDynamicProxiesRequired(IBuildPlatformType platformType, FilePath[] referencedAssemblies)
		{
			return createDynamicProxyBasedOnWebUiCallback(platformType, referencedAssemblies);
		}

		/// <summary>
		/// Builds one proxy entry. The first referenced assembly whose extensionless file name is
		/// nunit.framework supplies the interface, and First throws if the project has none.
		/// NUnit3CallbackProxy is located through the platform's runtime assembly path. Its
		/// GetCallbackResult and RaiseCallbackEvent match the interface's two members.
		/// </summary>
		private DynamicProxyInfo[] createDynamicProxyBasedOnWebUiCallback(IBuildPlatformType platformType, IEnumerable<FilePath> referencedAssemblies)
		{
			return new[]
			       {
				       new DynamicProxyInfo(
					       referencedAssemblies.First(r => r.HasSameExtensionlessFileName("nunit.framework")),
					       "System.Web.UI",
					       "ICallbackEventHandler",
					       new ModuleTypeReference((platformType as IExecutionPlatformType).GetRuntimeAssemblyPath(typeof(NUnit3CallbackProxy).Assembly.GetLocationOnDisk()), typeof(NUnit3CallbackProxy).FullName), _frameworkName,
                           (platformType as IExecutionPlatformType).PlatformType)
			       };
		}
	}
}
