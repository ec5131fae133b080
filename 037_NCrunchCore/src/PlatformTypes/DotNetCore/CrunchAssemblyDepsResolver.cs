using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.TestExecution;
using System;
using System.Text;
using System.Xml.Linq;

namespace nCrunch.Core.PlatformTypes.DotNetCore
{
    /// <summary>
    /// Resolves the .deps.json content for one of the test runner's own helper assemblies by
    /// building a throwaway project seeded from its PackageReferences.xml, caching successes and
    /// falling back to the bundled .deps.json beside the assembly.
    /// </summary>
    public class CrunchAssemblyDepsResolver
    {
        /// <summary>
        /// Shared by every instance so only one temporary resolution project is restored and built
        /// at a time, and so the cache check and store cannot interleave between threads.
        /// </summary>
        private static readonly object _lockHandle = new object();

        // This method makes the assumption that if we are building our own assembly for a specific .NET core framework, then
        // we will enjoy a predicatable installation of the target version of the SDK.  In reality it is possible for the user to 
        // have a broken environment that is not set up correctly.  If there are problems resolving those SDKs we will fall back
        // to using the pre-existing installed snapshot, which will usually resolve the problem, unless the user has an environment
        // that is missing the newly added SDKs, in which case we will fail to resolve packages.  In that case they'll still need
        // to figure out how to install those SDKs, but could engage with the workaround of creating a global.json to force it to
        // target a different SDK.
        public DepsFile ResolveDepsContentForNCrunchAssembly(string assemblyFileNameWithoutExtension, DirectoryPath assemblyDirectory, 
            string targetFramework, BuildEngineId buildEngineId, FilePath globalJson, BuildOutput buildOutput, IDEDescriptor ideDescriptor)
        {
            lock(_lockHandle)
            {
                var cache = ServiceLocator.Get<ICrunchAssemblyDepsCache>();
                // The cache is keyed by target framework and assembly name, so the same helper
                // resolved for two frameworks produces two entries.
                var cachedResult = cache.TryGetDepsForNCrunchAssembly(targetFramework, assemblyFileNameWithoutExtension);
                if (cachedResult != null)
                    return cachedResult;

                // Read and interpret the PackageReferences.xml file which will be used as a seed for a deps.json dependency resolution project
                var packageReferencesFile = assemblyDirectory.GetFile(assemblyFileNameWithoutExtension + ".PackageReferences.xml");
                // A missing seed file is fatal rather than a reason to fall back, because without
                // it no resolution project can be created.
                if (!packageReferencesFile.Exists())
                    throw new Exception("Couldn't find PackageReferences.xml file for NCrunch assembly: " + assemblyDirectory.GetFile(assemblyFileNameWithoutExtension));

                var packageReferences = extractPackageReferences(packageReferencesFile);

                // Create that dependency resolution project based on the ncrunch assembly that is requesting it.
                // Then use it to generate a .deps.json file identifying dependencies.
                using (var project = new TemporaryMSBuildProject(assemblyFileNameWithoutExtension, targetFramework, packageReferences, buildEngineId, ideDescriptor))
                {
                    // Copying the project's global.json next to the temporary project makes its
                    // SDK selection match the user's build.
                    if (globalJson != null)
                        globalJson.CopyTo(project.TemporaryProjectFile.Directory);

                    var packageResolution = project.RestorePackages();
                    // Stays null when restore fails; the check below relies on short-circuit
                    // evaluation to avoid dereferencing it in that case.
                    MSBuildInvocationResult projectCreation = null;
                    if (packageResolution.Failed)
                        buildOutput.AddWarningWithHintText(new WarningWithHintText(nCrunch.TestExecution.Warnings.NCrunchAssemblyDepsResolutionFailure.Id, packageResolution.Message + "\r\n\r\n" + packageResolution.TraceOutput));
                    else
                    {
                        projectCreation = project.Build();
                        if (projectCreation.Failed)
                            buildOutput.AddWarningWithHintText(new WarningWithHintText(nCrunch.TestExecution.Warnings.NCrunchAssemblyDepsResolutionFailure.Id, projectCreation.Message + "\r\n\r\n" + projectCreation.TraceOutput));
                    }

                    // Only a successful restore and build reach this point, so projectCreation is
                    // never null here.
                    if (!packageResolution.Failed && !projectCreation.Failed)
                    {
                        var generatedDeps = project.FindDepsFile();
                        if (generatedDeps == null)
                            buildOutput.AddWarningWithHintText(new WarningWithHintText(nCrunch.TestExecution.Warnings.NCrunchAssemblyDepsResolutionFailure.Id, "NCrunch was unable to find the generated .deps.json file after building its dependency resolution project\r\n\r\n" + projectCreation.TraceOutput));
                        else
                        {
                            cachedResult = new DepsFile(assemblyFileNameWithoutExtension, generatedDeps.ReadContentAsString(Encoding.UTF8));
                            // Only generated content is cached; the bundled fallback below is
                            // never stored, so a later call retries resolution.
                            cache.Store(targetFramework, assemblyFileNameWithoutExtension, cachedResult);
                            return cachedResult;
                        }
                    }
                }

                // Reached after any restore, build or lookup failure, with a warning already added
                // to the build output; if the bundled file is also missing, the read is left to
                // fail.
                var defaultDeps = assemblyDirectory.GetFile(assemblyFileNameWithoutExtension + ".deps.json");
                return new DepsFile(assemblyFileNameWithoutExtension, defaultDeps.ReadContentAsString(Encoding.UTF8));
            }
        }

        /// <summary>
        /// Parsing first means malformed XML throws here; only the root element is returned,
        /// without any XML declaration.
        /// </summary>
        private string extractPackageReferences(FilePath packageReferencesFile)
        {
            var content = XDocument.Parse(packageReferencesFile.ReadContentAsString(Encoding.UTF8));
            return content.Root.ToString();
        }
    }

    /// <summary>
    /// Pairs an assembly name with the raw text of its .deps.json, so the merger can match entries
    /// against the assemblies present in an output folder.
    /// </summary>
    public class DepsFile
    {
        public DepsFile(string assemblyName, string depsContent)
        {
            AssemblyName = assemblyName;
            DepsContent = depsContent;
        }

        public string AssemblyName { get; private set; }

        public string DepsContent { get; private set; }
    }
}
