/*
 * Points MSBuild evaluation at the MSBuild directory for C# and VB projects, then hands over to
 * the base loader. The assembly directory and the LanguageTargets global property are set before
 * base.Initialise, because the base class builds the Project from these global properties.
 */
using System.Collections.Generic;
using Microsoft.Build.Evaluation;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.VSIntegration2010.MSBuildIntegration;
using DiskPath = nCrunch.Common.IO.DiskPath;

namespace nCrunch.BuildIntegration
{
    public class BuildableProjectDotNet : BuildableProject2010
    {
        public override void Initialise(BuildXml buildXml, FilePath projectFilePath, FilePath originalProjectFilePath, IDictionary<string, string> globalProperties, DirectoryPath msBuildDirectory)
        {
            CustomAssemblyResolver.AddKnownAssemblyDirectory(msBuildDirectory);
            CustomAssemblyResolver.RedirectToAlreadyLoadedAssemblies = false;
            var extension = projectFilePath.GetExtension();
            // The extension is compared without a dot and ignoring case, so "Proj.CSPROJ" picks
            // the C# targets; any other extension leaves LanguageTargets as the caller supplied
            // it.
            if (extension.CompareCaseInsensitive("csproj"))
                globalProperties["LanguageTargets"] = msBuildDirectory.GetFile("Microsoft.CSharp.targets", false).AbsolutePath;
            else if (extension.CompareCaseInsensitive("vbproj"))
                globalProperties["LanguageTargets"] = msBuildDirectory.GetFile("Microsoft.VisualBasic.targets", false).AbsolutePath;
            base.Initialise(buildXml, projectFilePath, originalProjectFilePath, globalProperties, msBuildDirectory);
        }
    }
}
