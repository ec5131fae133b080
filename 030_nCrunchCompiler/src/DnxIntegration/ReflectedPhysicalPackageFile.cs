/*
 * Wraps one file object returned by ReflectedUnzippedPackage.GetFiles, reading its Path and its
 * untyped TargetFramework by reflection on each access.
 */
namespace nCrunch.Compiler.DnxIntegration
{
    public class ReflectedPhysicalPackageFile
    {
        private object _packageFile;

        public ReflectedPhysicalPackageFile(object packageFile)
        {
            _packageFile = packageFile;
        }

        public string Path => (string)DnxReflectionHelper.GetPropertyValue(_packageFile, "Path");

        public object TargetFramework => DnxReflectionHelper.GetPropertyValue(_packageFile, "TargetFramework");
    }
}
