/*
 * Holds the outcome of analysing a component's build as plain public fields, in a serializable
 * type. The list fields start empty and, being readonly, can be filled but never swapped for
 * another list, while the remaining fields stay null or false until assigned.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common.IO;
using nCrunch.Compiler.BuildDataExtraction;
using nCrunch.Compiler.PlatformTypes;

namespace nCrunch.Compiler
{
    [Serializable]
    public class ComponentBuildAnalysisResult
    {
        /// <summary>
        /// Unlike the lists below, this array is not initialised, so it is null until a value is
        /// assigned.
        /// </summary>
        public string[] TransitiveFrameworkReferences;
        public readonly List<AssemblyReferenceFile> AssemblyReferences = new List<AssemblyReferenceFile>();
        public readonly List<AssemblyReferenceFile> ProjectReferences = new List<AssemblyReferenceFile>();
        public readonly List<FilePath> ImportDependencies = new List<FilePath>();
        public readonly List<FilePath> ContentFileDependencies = new List<FilePath>();
        public readonly List<FilePath> NonCodeFileDependencies = new List<FilePath>();
        public readonly List<FilePath> CodeFileDependencies = new List<FilePath>();
        public readonly List<DirectoryPath> ContentDirectoryDependencies = new List<DirectoryPath>();
        public readonly List<ILoadTimeQueryDeclaration> LoadTimeQueryResults = new List<ILoadTimeQueryDeclaration>();
        public bool PreBuildEventExists;
        public bool PostBuildEventExists;
        public LoadOutput LoadOutput;
        public IBuildPlatformType PlatformType;
        public FilePath ProjectAssetsJson;
        public bool ProjectAssetsJsonExists;
        public string TargetFramework;
        public NugetPropsFile NugetPropsFile;
        public NugetTargetsFile NugetTargetsFile;
    }
}
