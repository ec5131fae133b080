/*
 * Reuses the inherited project build behaviour, changing only which build config file is resolved
 * and which framework version the build process targets.
 */
using nCrunch.Compiler;
using nCrunch.VSIntegration2010.MSBuildIntegration;

namespace nCrunch.VSIntegration2013
{
	public class BuildableProject2013 : BuildableProject2010
	{
		public override IBuildConfigFileResolver ConfigFileResolver
		{
			// Each read creates a new resolver, but every one names the same fixed config file.
			get { return new StaticBuildConfigFileResolver("nCrunch.build.12.0.config"); }
		}

		public override FrameworkVersion BuildProcessFrameworkVersion
		{
			get { return FrameworkVersion.Version451; }
		}
	}
}
