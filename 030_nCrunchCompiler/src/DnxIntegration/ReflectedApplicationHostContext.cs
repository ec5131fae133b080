/*
 * Wraps a DNX ApplicationHostContext that is built and queried entirely through reflection. The
 * constructor builds a null file watcher, a cache context accessor and a nested project reference
 * resolver, and passes them to ApplicationHostContext. It then calls EnsureResolved on that
 * context's LibraryManager. The public getters read the resolved libraries, the project's files
 * and the packages directory from the same objects. Each property read goes through
 * DnxReflectionHelper by name, so renamed DNX members fail at run time rather than at compile
 * time.
 */
using System.Linq;
using System.Reflection;

using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.Compiler.DnxIntegration
{
    public class ReflectedApplicationHostContext
    {
        private object _applicationHostContext;
        private object _referenceResolverInstance;

        public ReflectedApplicationHostContext(Assembly dnxRuntimeAssembly, Assembly cachingAssembly, DirectoryPath projectDirectory, string buildConfiguration, object frameworkName)
        {
            // Each helper type gets two search paths, because the same type name lives under
            // different namespaces in the caching and runtime assemblies. Both paths go to
            // DnxReflectionHelper.CreateInstance together.
            var fileWatcher = DnxReflectionHelper.CreateInstance(new object[] { }, new ReflectionSearchPath(cachingAssembly, "Microsoft.Dnx.Runtime.NullFileWatcher"), new ReflectionSearchPath(dnxRuntimeAssembly, "Microsoft.Dnx.Caching.NullFileWatcher"));
            var cacheContextAccessor = DnxReflectionHelper.CreateInstance(new object[] { fileWatcher }, new ReflectionSearchPath(cachingAssembly, "Microsoft.Dnx.Runtime.CacheContextAccessor"), new ReflectionSearchPath(dnxRuntimeAssembly, "Microsoft.Dnx.Caching.CacheContextAccessor"));
            var nestedProjectReferenceResolver = DnxReflectionHelper.CreateInstance(new object[] { }, new ReflectionSearchPath(cachingAssembly, "Microsoft.Dnx.Runtime.NestedProjectReferenceResolver"), new ReflectionSearchPath(dnxRuntimeAssembly, "Microsoft.Dnx.Caching.NestedProjectReferenceResolver"));

            // The ten arguments are positional: the project path is second, the build
            // configuration fourth, the framework fifth, and the three objects built above sixth
            // to eighth. Changing their order or count changes which constructor matches.
            _applicationHostContext = DnxReflectionHelper.CreateInstance(new object[] { null, projectDirectory.AbsolutePath, null, buildConfiguration, frameworkName, cacheContextAccessor, fileWatcher, nestedProjectReferenceResolver, null, false }, new ReflectionSearchPath(dnxRuntimeAssembly, "Microsoft.Dnx.Runtime.ApplicationHostContext"));

            _referenceResolverInstance = DnxReflectionHelper.GetPropertyValue(_applicationHostContext, "LibraryManager");
            // GetMethod by name alone needs exactly one public method called EnsureResolved on the
            // LibraryManager's type.
            var methodInfo = _referenceResolverInstance.GetType().GetMethod("EnsureResolved");

            var lockFileContext = GetLockFileContext();
            // The lock file and its own framework name come from LockFileContext, and the
            // framework passed into this constructor is added as the third argument.
            methodInfo.Invoke(_referenceResolverInstance, new object[] { DnxReflectionHelper.GetPropertyValue(lockFileContext, "LockFile"), DnxReflectionHelper.GetPropertyValue(lockFileContext, "FrameworkName"), frameworkName });
        }

        private object GetLockFileContext()
        {
            return DnxReflectionHelper.GetPropertyValue(_applicationHostContext, "LockFileContext");
        }

        private object GetProjectContext()
        {
            return DnxReflectionHelper.GetPropertyValue(GetLockFileContext(), "ProjectContext");
        }

        public System.Collections.Generic.IList<ReflectedLibraryDescription> GetReferencedLibraries()
        {
            // The cast relies on the Libraries value being an enumerable of reference types. Each
            // entry is wrapped eagerly into a new list.
            return ((System.Collections.Generic.IEnumerable<object>)DnxReflectionHelper.GetPropertyValue(_referenceResolverInstance, "Libraries")).Select(x => new ReflectedLibraryDescription(x)).ToList();
        }

        public System.Collections.Generic.IList<string> GetSourceFilePaths()
        {
            // The source file paths are copied into a fresh list, so callers can modify the result
            // without touching the DNX object.
            return new System.Collections.Generic.List<string>((System.Collections.Generic.IEnumerable<string>)DnxReflectionHelper.GetPropertyValue(GetProjectContext(), "SourceFiles"));
        }

        public System.Collections.Generic.IList<string> GetAllFilePaths()
        {
            var projectContext = GetProjectContext();
            var files = new System.Collections.Generic.List<string>();

            // Only properties whose declared type is exactly IEnumerable<string> are gathered;
            // properties typed as List<string> or IList<string> are skipped. Results from all
            // matching properties are concatenated in reflection order, and duplicates are kept.
            foreach (var propertyInfo in projectContext.GetType().GetProperties())
            {
                if (propertyInfo.PropertyType == typeof(System.Collections.Generic.IEnumerable<string>))
                {
                    var packageFiles = (System.Collections.Generic.IEnumerable<string>)propertyInfo.GetGetMethod().Invoke(projectContext, new object[0]);

                    files.AddRange(packageFiles);
                }
            }

            return files;
        }

        /// <summary>
        /// nameof yields "PackagesDirectory", so renaming this property also changes the DNX
        /// property name that is looked up.
        /// </summary>
        public string PackagesDirectory => (string)DnxReflectionHelper.GetPropertyValue(_applicationHostContext, nameof(PackagesDirectory));
    }
}
