/*
 * Pairs a build engine's settings with the MSBuild version that was expected and the version
 * actually found. BuildSystemParameters is the read-only set of values the launcher uses to
 * sandbox, start and configure a build host process.
 */
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core.BuildSandbox;

namespace nCrunch.Core.BuildManagement
{
    public class BuildSystem
    {
        public BuildSystem(BuildSystemParameters buildSystemParameters, string expectedVersion, string returnedVersion)
        {
            ExpectedVersion = expectedVersion;
            ReturnedVersion = returnedVersion;
            BuildParameters = buildSystemParameters;
        }

        public string ExpectedVersion { get; private set; }
        public string ReturnedVersion { get; private set; }
        public BuildSystemParameters BuildParameters { get; private set; }

        /// <summary>
        /// True only when the two strings are equal under ordinal, case-sensitive comparison. For
        /// example, expected "17.0" and returned "17.0" gives true, and any difference makes
        /// BuildProcessLauncher add a version warning to the build output.
        /// </summary>
        public bool IsExpectedMSBuildVersion
        {
            get { return ExpectedVersion == ReturnedVersion; }
        }

        public override string ToString()
        {
            return BuildParameters.BuildEngineId.ToString();
        }
    }

    public class BuildSystemParameters
    {
        /// <summary>
        /// MSBuildDirectory is optional and defaults to null. DotNetBuildEngine calls Exists on it,
        /// so it must be supplied for that kind of engine.
        /// </summary>
        public BuildSystemParameters(BuildEngineId buildEngineId, IBuildProcessFrameworkVersionResolver buildProcessFrameworkVersionResolver, string msBuildVersionString, string buildableProjectAssemblyFileName, string buildableProjectFullTypeName, IBuildSandboxResolver sandboxResolver, DirectoryPath msBuildDirectory = null)
        {
            SandboxResolver = sandboxResolver;
            BuildProcessFrameworkVersionResolver = buildProcessFrameworkVersionResolver;
            BuildEngineId = buildEngineId;
            MSBuildVersionString = msBuildVersionString;
            BuildableProjectFullTypeName = buildableProjectFullTypeName;
            BuildableProjectAssemblyFileName = buildableProjectAssemblyFileName;
            MSBuildDirectory = msBuildDirectory;
        }

        public IBuildSandboxResolver SandboxResolver { get; }

        public IBuildProcessFrameworkVersionResolver BuildProcessFrameworkVersionResolver { get; }

        public BuildEngineId BuildEngineId { get; }

        public string MSBuildVersionString { get; }

        public string BuildableProjectAssemblyFileName { get; }

        public string BuildableProjectFullTypeName { get; }

        public DirectoryPath MSBuildDirectory { get; }
    }
}
