/*
 * Builds the compiler's view of a DNX project. The constructor asks a DnxRuntime for an
 * application host context over the project's directory and splits the context's files into code
 * files and content files. It then walks the referenced libraries and sorts them into project
 * references, plain assembly references and assemblies taken from unpacked packages. All four
 * lists are filled during construction and are only read afterwards, through the public
 * properties. The dnx451 FrameworkName object is created once and passed to both the context and
 * the package filter, so both work against the same target framework.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using nCrunch.Common.IO;
using nCrunch.Compiler.BuildDataExtraction;

namespace nCrunch.Compiler.DnxIntegration
{
    public class DnxProject
    {
        /// <summary>
        /// These lists are set once, by the constructor, through the private property setters; no
        /// other member writes them.
        /// </summary>
        private IList<FilePath> _codeFiles;
        private IList<FilePath> _contentFiles;
        private IList<AssemblyReferenceFile> _referencedProjectJsonFiles;
        private IList<AssemblyReferenceFile> _referencedAssemblies;

        public DnxProject(FilePath projectJsonPath, DnxRuntime runtime, string buildConfiguration, GlobalJson globalJson, DirectoryPath solutionDir)
        {
            // The framework name (dnx451) is made by reflection from Uri's assembly, and this same
            // object is later compared with each package file's TargetFramework, so the context and
            // the filter share one framework value.
            var genericUri = Activator.CreateInstance(typeof (Uri).Assembly.GetType("System.Runtime.Versioning.FrameworkName"), "DNX,Version=v4.5.1");
            var context = runtime.GetApplicationHostContext(projectJsonPath.Directory, buildConfiguration, genericUri);
            // Every path the context knows about, converted to FilePath so that Except below can
            // compare it with the code files.
            var allDnxFiles = context.GetAllFilePaths().Select(p => FilePath.FromAbsolutePath(p)).ToList();
            CodeFiles = context.GetSourceFilePaths().Select(p => FilePath.FromAbsolutePath(p)).ToList();
            // Content is everything that is not source. Except removes the code files and also
            // yields each remaining path only once; for example, {a.cs, b.cs, x.json} minus code
            // files {a.cs, b.cs} leaves {x.json}.
            ContentFiles = allDnxFiles.Except(CodeFiles).ToList();
            // The solution's global.json, the project.json and the lock file beside it are added
            // here explicitly, so they always count as content whatever the context listed.
            ContentFiles.Add(globalJson.FilePath);
            ContentFiles.Add(projectJsonPath);
            ContentFiles.Add(projectJsonPath.Directory.GetFile("project.lock.json"));

            var references = context.GetReferencedLibraries();
            populateAssemblyReferences(runtime, context, references, genericUri, solutionDir, projectJsonPath);
        }

        /// <summary>
        /// Sorts each library by its Type. "Project" libraries become project.json references and
        /// "Assembly" libraries become assembly references. Any other type is looked up as a
        /// package, and its matching files are added as SDK assembly references. Both lists are
        /// replaced at the start of the method, so each call gives fresh results.
        /// </summary>
        private void populateAssemblyReferences(DnxRuntime runtime, ReflectedApplicationHostContext context, IList<ReflectedLibraryDescription> libraries, object genericUri, DirectoryPath solutionDir, FilePath projectJsonPath)
        {
            ReferencedProjectJsonFiles = new List<AssemblyReferenceFile>();
            ReferencedAssemblies = new List<AssemblyReferenceFile>();

            var path = new ReflectedDefaultPackagePathResolver(runtime.RuntimeAssembly, context.PackagesDirectory);
            // The runtime's internal static PathUtility.InferSharedLibPath, invoked once per
            // package file below; its bool result decides whether that file is added.
            MethodInfo mi = runtime.RuntimeAssembly.GetType("Microsoft.Dnx.Runtime.PathUtility").GetMethod("InferSharedLibPath", BindingFlags.Static | BindingFlags.NonPublic);

            foreach (var library in libraries)
            {
                if (library.Type == "Project")
                {
                    var projectReferenceFile = FilePath.FromAbsolutePath(library.Path);
                    // A library that points back at this project's own project.json is skipped, so
                    // a project does not reference itself.
                    if (projectReferenceFile == projectJsonPath)
                    {
                        continue;
                    }

                    // The reference points at the referenced project's project.json.
                    projectReferenceFile = projectReferenceFile.Directory.GetFile("project.json");
                    ReferencedProjectJsonFiles.Add(new AssemblyReferenceFile()
                    {
                        Path = projectReferenceFile,
                        IsGridTransferrableAssembly = false,
                        IsImplicitReference = false,
                        IsIndirectReference = false,
                        IsNotRelocatable = false,
                        IsSDKReference = false
                    });
                    continue;
                }

                if (library.Type == "Assembly")
                {
                    var assemblyReferenceFilePath = FilePath.FromAbsolutePath(library.Path);
                    ReferencedAssemblies.Add(new AssemblyReferenceFile()
                    {
                        Path = assemblyReferenceFilePath,
                        IsGridTransferrableAssembly = false,
                        IsImplicitReference = false,
                        IsIndirectReference = false,
                        IsNotRelocatable = false,
                        IsSDKReference = AssemblyReferenceFile.CalculateIfSdkReference(assemblyReferenceFilePath, solutionDir)
                    });
                    continue;
                }

                // Any other library type is treated as a package. The resolver maps name and
                // version to a manifest path under the context's packages directory; a null result
                // means no manifest was found, and the library then adds nothing.
                string filePath = path.GetManifestFilePath(library.Name, library.Version);

                if (filePath == null)
                {
                    continue;
                }

                var package = new ReflectedUnzippedPackage(runtime.RuntimeAssembly, filePath);
                var packageDirectory = DirectoryPath.FromAbsolutePath(System.IO.Path.GetDirectoryName(filePath));

                foreach (ReflectedPhysicalPackageFile file in package.GetFiles())
                {
                    // Files with no target framework cannot match dnx451 and are skipped.
                    if (file.TargetFramework == null)
                    {
                        continue;
                    }

                    // Only files for the same dnx451 framework object built in the constructor are
                    // considered; files for other frameworks in the same package are ignored.
                    if (file.TargetFramework.Equals(genericUri))
                    {
                        string packagePath = file.Path;
                        bool isSharedLibPath = (bool) mi.Invoke(null, new object[] {packagePath});

                        if (isSharedLibPath)
                        {
                            // Package file paths may be relative, so they are resolved against the
                            // directory that holds the manifest. Unlike plain assembly references,
                            // these are marked not relocatable and SDK references.
                            ReferencedAssemblies.Add(new AssemblyReferenceFile()
                            {
                                Path = FilePath.FromAbsoluteOrRelativePath(packagePath, packageDirectory),
                                IsGridTransferrableAssembly = false,
                                IsImplicitReference = false,
                                IsIndirectReference = false,
                                IsNotRelocatable = true,
                                IsSDKReference = true
                            });
                        }
                    }
                }
            }
        }

        public IList<FilePath> CodeFiles
        {
            get { return _codeFiles; }
            private set { _codeFiles = value; }
        }

        public IList<FilePath> ContentFiles
        {
            get { return _contentFiles; }
            private set { _contentFiles = value; }
        }

        public IList<AssemblyReferenceFile> ReferencedProjectJsonFiles
        {
            get { return _referencedProjectJsonFiles; }
            private set { _referencedProjectJsonFiles = value; }
        }

        public IList<AssemblyReferenceFile> ReferencedAssemblies
        {
            get { return _referencedAssemblies; }
            private set { _referencedAssemblies = value; }
        }
    }
}
