/*
 * Adapts the 2010 buildable project by returning a config resolver for one fixed file name and by
 * choosing the build process framework version through probing installed frameworks, newest first,
 * then caching that choice.
 */
using nCrunch.Compiler;
using nCrunch.VSIntegration2010.MSBuildIntegration;
using ATR = nCrunch.Core.FrameworkVersionResolver;

namespace nCrunch.VSIntegration2015
{
    public class BuildableProject2015 : BuildableProject2010
    {
        public override IBuildConfigFileResolver ConfigFileResolver
        {
            get
            {
                // A new resolver is built on each read, always for the same file name.
                return new StaticBuildConfigFileResolver("nCrunch.build.14.0.config");
            }
        }

        /// <summary>
        /// Null means the frameworks have not been probed yet.
        /// </summary>
        private FrameworkVersion? _buildProcessFrameworkVersion = null;

        public override FrameworkVersion BuildProcessFrameworkVersion
        {
            get
            {
                if (!_buildProcessFrameworkVersion.HasValue)
                {
                    var resolver = new ATR();

                    // Net46 wins if installed, otherwise Net45; Net40 is chosen without being
                    // checked.
                    if (resolver.CheckFrameworkIsInstalled(FrameworkVersion.Net46))
                        _buildProcessFrameworkVersion = FrameworkVersion.Net46;
                    else if (resolver.CheckFrameworkIsInstalled(FrameworkVersion.Net45))
                        _buildProcessFrameworkVersion = FrameworkVersion.Net45;
                    else
                        _buildProcessFrameworkVersion = FrameworkVersion.Net40;
                }

                return _buildProcessFrameworkVersion.Value;
            }
        }
    }
}
