/*
 * Plugs MSpec into the host's test-framework model. GetDescription identifies the framework by the
 * Machine.Specifications assembly name and supplies its instrumentation filter, one classic .NET
 * runtime environment and two discoverers built with true and false. Source-line mapping is handed
 * to MSpecClassMethodDescriptionLocator. A dynamic proxy is requested for the runner's
 * ISpecificationRunListener interface, backed by MSpecListener.
 */
using nCrunch.Compiler;
using nCrunch.TestExecution;
using nCrunch.Common.ModuleManagement;
using nCrunch.TestExecution.Reflection;
using nCrunch.Compiler.PlatformTypes;
using System.Collections.Generic;
using nCrunch.TestExecution.Frameworks;
using nCrunch.Common.IO;
using System.Linq;

namespace nCrunch.Module.MSpec.Integration
{
	public class MSpecTestFramework : TestFramework
	{
		private const string _frameworkName = "MSpec";

		public override TestFrameworkDescription GetDescription()
		{
			var description = new TestFrameworkDescription();
			description.FrameworkAssemblyNames = new[] { new TestFrameworkAssemblyName("Machine.Specifications", null, null) };
			description.FrameworkName = _frameworkName;
			description.InstrumentationFilter = new ModuleTypeReference(typeof(MSpecInstrumentationFilter));
			description.RuntimeEnvironments = new[] { TestFrameworkRuntimeEnvironmentReference.CreateForDotNetClassic<MSpecFrameworkRuntimeEnvironment>() };
			description.Discoverers = new[]
				{
					TestFrameworkDiscovererReference.CreateForDotNetClassic<MSpecFrameworkRuntimeEnvironment>(true),
					TestFrameworkDiscovererReference.CreateForDotNetClassic<MSpecFrameworkRuntimeEnvironment>(false)
				};
			return description;
		}

		public override IClassMethodDescriptionLocator GetClassMethodDescriptionLocator(ClassMethodData classMethodData, IDictionary<string, MemberId> codeFileIdsByFilePath)
		{
			return new MSpecClassMethodDescriptionLocator(classMethodData, codeFileIdsByFilePath);
		}

		public override DynamicProxyInfo[] GetDynamicProxiesRequired(IBuildPlatformType platformType, List<FilePath> referencedAssemblies)
		{
			// First throws if no referenced assembly has the extensionless file name
			// Machine.Specifications. The proxy therefore assumes that assembly is among the
			// references.
			return new[]
				{
					new DynamicProxyInfo(referencedAssemblies.First(a => a.HasSameExtensionlessFileName("Machine.Specifications")),
						"Machine.Specifications.Runner.ISpecificationRunListener",
						new ModuleTypeReference(typeof(MSpecListener)),
						_frameworkName)
				};
		}
	}
}
