/*
 * Opens an unpacked package through DNX types created by reflection. It roots a PhysicalFileSystem
 * at the manifest's directory and builds an UnzippedPackage from that file system and the manifest
 * path. GetFiles invokes the package's own GetFiles and wraps each result.
 */
using System.IO;
using System.Linq;
using System.Reflection;

namespace nCrunch.Compiler.DnxIntegration
{
    public class ReflectedUnzippedPackage
    {
        private object _instance;

        public ReflectedUnzippedPackage(Assembly dnxRuntimeAssembly, string manifestFullPath)
        {
            // For a manifest at C:\pkgs\Foo\1.0.0\Foo.nuspec, this gives the directory
            // C:\pkgs\Foo\1.0.0, which becomes the file system root.
            var directory = Path.GetDirectoryName(manifestFullPath);

            var fileSystem = DnxReflectionHelper.CreateInstance(new object[] { directory }, new ReflectionSearchPath(dnxRuntimeAssembly, "Microsoft.Dnx.Runtime.PhysicalFileSystem"));

            _instance = DnxReflectionHelper.CreateInstance(new[] { fileSystem, manifestFullPath }, new ReflectionSearchPath(dnxRuntimeAssembly, "Microsoft.Dnx.Runtime.UnzippedPackage"));
        }

        public System.Collections.Generic.IList<ReflectedPhysicalPackageFile> GetFiles()
        {
            var method = _instance.GetType().GetMethod("GetFiles");

            // The reflected result is materialized before wrapping, so the returned list holds one
            // wrapper per file at call time.
            return ((System.Collections.Generic.IEnumerable<object>)method.Invoke(_instance, new object[0])).ToList().Select(x => new ReflectedPhysicalPackageFile(x)).ToList();
        }
    }
}
