/*
 * Wraps a DNX DefaultPackagePathResolver created by reflection for one packages directory. It
 * passes a package id and version to the resolver's GetInstallPath or GetManifestFilePath and
 * returns the result as a string.
 */
using System.Reflection;

namespace nCrunch.Compiler.DnxIntegration
{
    public class ReflectedDefaultPackagePathResolver
    {
        private readonly object _instance;

        public ReflectedDefaultPackagePathResolver(Assembly dnxRuntimeAssembly, string packagesDirectory)
        {
            _instance = DnxReflectionHelper.CreateInstance(new object[] { packagesDirectory }, new ReflectionSearchPath(dnxRuntimeAssembly, "Microsoft.Dnx.Runtime.DefaultPackagePathResolver"));
        }

        public string GetInstallPath(string packageId, object version)
        {
            // The method is looked up again on every call. The version stays an untyped object,
            // matching what ReflectedLibraryDescription.Version returns.
            var method = _instance.GetType().GetMethod("GetInstallPath");

            return (string)method.Invoke(_instance, new object[] { packageId, version });
        }

        public string GetManifestFilePath(string packageId, object version)
        {
            var method = _instance.GetType().GetMethod("GetManifestFilePath");

            return (string)method.Invoke(_instance, new object[] { packageId, version });
        }
    }
}
