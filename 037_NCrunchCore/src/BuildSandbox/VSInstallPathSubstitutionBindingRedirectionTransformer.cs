/*
 * Replaces every "[VSPATH]" placeholder in binding-redirection text with the absolute install path
 * of the configured IDE version. The path is queried from IVsInstallationFinder on each call.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;

namespace nCrunch.Core.BuildSandbox
{
    public class VSInstallPathSubstitutionBindingRedirectionTransformer : IBuildConfigBindingRedirectionTransformer
    {
        private IDEVersion _vsVersion;

        public VSInstallPathSubstitutionBindingRedirectionTransformer(IDEVersion vsVersion)
        {
            _vsVersion = vsVersion;
        }

        public string TransformBuildConfigFileContents(string bindingRedirections)
        {
            var vsInstallPath = ServiceLocator.Get<IVsInstallationFinder>().GetVSInstallPath(_vsVersion);
            return bindingRedirections.Replace("[VSPATH]", vsInstallPath.AbsolutePath);
        }
    }
}
