/*
 * Before normal initialisation, points assembly resolution at the Visual Studio 2022 MSBuild and
 * NuGet directories and sets the LanguageTargets global property for C# and Visual Basic projects.
 */
using System.Collections.Generic;
using Microsoft.Build.Framework;
using Microsoft.Build.Execution;
using Microsoft.Build.Evaluation;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using Microsoft.Build.Construction;
using nCrunch.VSIntegration;
using nCrunch.VSIntegration2010.MSBuildIntegration;

namespace nCrunch.VSIntegration2022
{
    public class BuildableProject2022 : BuildableProject2010
    {
        public override void Initialise(BuildXml buildXml, FilePath projectFilePath, FilePath originalProjectFilePath, IDictionary<string, string> globalProperties, DirectoryPath msBuildDirectory)
        {
            DirectoryPath vsInstallationPath = new VsInstallationFinder().GetVSInstallPath(IDEVersion.VS2022);
            DirectoryPath msBuildBinDirectory = vsInstallationPath.GetDirectory(@"MSBuild\Current\Bin");

            CustomAssemblyResolver.AddKnownAssemblyDirectory(msBuildBinDirectory);
            // The installation path is looked up a second time here rather than reusing the value
            // above.
            CustomAssemblyResolver.AddKnownAssemblyDirectory(new VsInstallationFinder().GetVSInstallPath(IDEVersion.VS2022).GetDirectory(@"Common7\IDE\CommonExtensions\Microsoft\NuGet"));

            // Compared without a leading dot and case-insensitively; any other extension leaves
            // LanguageTargets unchanged.
            string extension = projectFilePath.GetExtension();

            // Writes into the caller's dictionary, so the change stays visible to the caller after
            // this method returns.
            if (extension.CompareCaseInsensitive("csproj"))
                globalProperties["LanguageTargets"] = msBuildBinDirectory.GetFile("Microsoft.CSharp.targets", false).AbsolutePath;

            if (extension.CompareCaseInsensitive("vbproj"))
                globalProperties["LanguageTargets"] = msBuildBinDirectory.GetFile("Microsoft.VisualBasic.targets", false).AbsolutePath;

            // Runs last so the base receives the updated global properties.
            base.Initialise(buildXml, projectFilePath, originalProjectFilePath, globalProperties, msBuildDirectory);
        }
    }
}
