/*
 * Describes MSpec to nCrunch: the framework assembly name, the instrumentation filter, classic and
 * Core runtime environments, and a fast CIL discoverer registered for the classic platform only.
 * It also asks for one dynamic proxy that implements MSpec's ISpecificationRunListener over
 * MSpecListener. The runtime environment later takes this as its single proxy.
 */
using System.Linq;
using nCrunch.Common.IO;
using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler;
using nCrunch.Compiler.PlatformTypes;
using nCrunch.Module.MSpec.Discovery;
using nCrunch.Module.MSpec.Integration;
using nCrunch.TestExecution;
using nCrunch.TestExecution.PlatformTypes;
using nCrunch.TestExecution.Reflection;
using nCrunch.Common;

namespace nCrunch.Module.MSpec
{
	/// <summary>
	/// Implements an accessor for Machine Spec
	/// </summary>
	public class MSpecTestFramework : TestFramework
	{
		/// <summary>
		/// Shared by the description and the proxy request so both carry the same framework name.
		/// </summary>
		private const string _frameworkName = "MSpec";

		/// <summary>
		/// Gets a description of the test framework.
		/// </summary>
		public override TestFrameworkDescription GetDescription()
		{
			return new TestFrameworkDescription
			       	{
			       		FrameworkAssemblyNames = new[] { new TestFrameworkAssemblyName("Machine.Specifications") },
			       		FrameworkName = _frameworkName,
			       		InstrumentationFilter = new ModuleTypeReference(typeof(MSpecInstrumentationFilter)),
			       		RuntimeEnvironments = new[] {
			       			TestFrameworkRuntimeEnvironmentReference.CreateForDotNetClassic<MSpecFrameworkRuntimeEnvironment>(),
                            TestFrameworkRuntimeEnvironmentReference.CreateForDotNetCore<MSpecFrameworkRuntimeEnvironment>(),
                        },
						Discoverers = new [] { TestFrameworkDiscovererReference.CreateForDotNetClassic<MSpecCilDiscoverer>(TestDiscoveryMode.Fast) }
			       	};
		}

		/// <summary>
		/// Gets dynamic proxies that are required to access framework details at runtime.
		/// </summary>
		public override DynamicProxyInfo[] GetDynamicProxiesRequired(IBuildPlatformType platformType, FilePath[] referencedAssemblies)
		{
			return new[] {
							new DynamicProxyInfo(
								referencedAssemblies.First(a => a.HasSameExtensionlessFileName("Machine.Specifications")), 
								"Machine.Specifications.Runner", "ISpecificationRunListener", 
								new ModuleTypeReference(platformType.GetRuntimeAssemblyPath(typeof(MSpecListener).Assembly.GetLocationOnDisk(true)),
														typeof(MSpecListener).FullName),
								_frameworkName, platformType.PlatformType)
						};
		}
	}
}
