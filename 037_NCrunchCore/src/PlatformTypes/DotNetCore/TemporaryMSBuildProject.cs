/*
 * Writes a throwaway SDK-style C# project, with a given target framework and package references,
 * into a fresh random folder under local application data's Temp\NCrunch. It then restores or
 * builds that project through the service-located MSBuild tool and finds the resulting deps.json.
 * Each restore or build re-initialises the tool with the stored engine and IDE. Disposing deletes
 * the whole folder and everything MSBuild wrote into it, so results such as the deps file must be
 * read first.
 */
using System;
using System.Linq;
using System.Text;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Core.BuildManagement;
using nCrunch.Core.ProcessManagement;

namespace nCrunch.Core.PlatformTypes.DotNetCore
{
    public class TemporaryMSBuildProject : IDisposable
    {
        private readonly FilePath _temporaryProjectFile;
        private readonly BuildEngineId _buildEngineId;
        private readonly IDEDescriptor _ideDescriptor;

        public TemporaryMSBuildProject(string projectName, string targetFramework, string packageReferenceDeclarations, BuildEngineId buildEngine, IDEDescriptor ideDescriptor)
        {
            _buildEngineId = buildEngine;
            _ideDescriptor = ideDescriptor;

            StringBuilder temporaryProjectFileContent = new StringBuilder();
            temporaryProjectFileContent.AppendLine(@"<Project Sdk=""Microsoft.NET.Sdk"" ToolsVersion=""15.0"">");
            temporaryProjectFileContent.AppendLine(@"  <PropertyGroup>");
            temporaryProjectFileContent.AppendLine(@"    <TargetFramework>" + targetFramework + @"</TargetFramework>");
            temporaryProjectFileContent.AppendLine(@"  </PropertyGroup>");
            // Inserted verbatim, so the caller must pass well-formed project XML such as ItemGroup
            // elements.
            temporaryProjectFileContent.AppendLine(packageReferenceDeclarations);
            temporaryProjectFileContent.AppendLine(@"</Project>");

            // A random folder name keeps repeated or concurrent temporary projects apart.
            var projectDirectoryName = System.IO.Path.GetRandomFileName();
            _temporaryProjectFile = DirectoryPath.FromSpecialFolder(Environment.SpecialFolder.LocalApplicationData)
                                                   .GetDirectory(@"Temp\NCrunch\" + projectDirectoryName)
                                                   .GetFile(projectName + ".csproj");

            Logger.LogLine("Creating temporary project to resolve NCrunch netcoreapp dependency data at: " + _temporaryProjectFile.AbsolutePath);
            Logger.LogLine(LogVerbosity.Debug, "Project XML is: \r\n" + temporaryProjectFileContent);
            _temporaryProjectFile.Directory.EnsureExists();

            // UTF8Encoding(false) writes the file without a byte order mark.
            _temporaryProjectFile.WriteContent(temporaryProjectFileContent.ToString(), new UTF8Encoding(false));
        }

        public FilePath TemporaryProjectFile => _temporaryProjectFile;

        public MSBuildInvocationResult RestorePackages()
        {
            var buildCommand = ServiceLocator.Get<IMSBuildCommandTool>();
            buildCommand.Initialise(_buildEngineId, _ideDescriptor);
            return buildCommand.Invoke(_temporaryProjectFile.Directory, "/t:Restore " + _temporaryProjectFile.GetFileName());
        }

        public MSBuildInvocationResult Build()
        {
            var buildCommand = ServiceLocator.Get<IMSBuildCommandTool>();
            buildCommand.Initialise(_buildEngineId, _ideDescriptor);
            // The command line is only the project file name, so MSBuild runs the project's
            // default target; for dotnet engines the tool also prefixes build.
            return buildCommand.Invoke(_temporaryProjectFile.Directory, _temporaryProjectFile.GetFileName());
        }

        public FilePath FindDepsFile()
        {
            var expectedDepsFileName = _temporaryProjectFile.GetExtensionlessFileName() + ".deps.json";

            // Matches by exact file name among the folder's GetAllFiles results and returns null
            // when nothing matches.
            return _temporaryProjectFile.Directory.GetAllFiles().FirstOrDefault(f => f.GetFileName() == expectedDepsFileName);
        }

        public void Dispose()
        {
            Logger.LogLine("Cleaning up temporary project at: " + _temporaryProjectFile?.ToString());
            _temporaryProjectFile.Directory.Delete(true);
        }
    }
}
