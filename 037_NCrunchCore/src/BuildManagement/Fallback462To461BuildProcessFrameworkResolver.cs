/*
 * Chooses the .NET Framework version for build host processes. It prefers 4.6.2, then 4.6.1, and
 * otherwise returns 4.6 without checking that 4.6 is installed.
 */
using nCrunch.Compiler;

namespace nCrunch.Core.BuildManagement
{
    public class Fallback462To461BuildProcessFrameworkResolver : IBuildProcessFrameworkVersionResolver
    {
        /// <summary>
        /// Static cache: the first call probes the installed frameworks, and every later call from
        /// any instance returns the stored value without probing again.
        /// </summary>
        private static DotNetClassicFrameworkVersion? _buildProcessFrameworkVersion;

        public DotNetClassicFrameworkVersion ResolveBuildProcessFrameworkVersion()
        {
            if (_buildProcessFrameworkVersion != null)
                return _buildProcessFrameworkVersion.Value;

            FrameworkVersionResolver frameworkResolver = new FrameworkVersionResolver();
            if (frameworkResolver.CheckFrameworkIsInstalled(DotNetClassicFrameworkVersion.Framework_4_6_2))
                _buildProcessFrameworkVersion = DotNetClassicFrameworkVersion.Framework_4_6_2;
            else if (frameworkResolver.CheckFrameworkIsInstalled(DotNetClassicFrameworkVersion.Framework_4_6_1))
                _buildProcessFrameworkVersion = DotNetClassicFrameworkVersion.Framework_4_6_1;
            else
                _buildProcessFrameworkVersion = DotNetClassicFrameworkVersion.Framework_4_6;

            return _buildProcessFrameworkVersion.Value;
        }
    }
}
