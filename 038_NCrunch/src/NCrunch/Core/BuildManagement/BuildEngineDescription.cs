/*
 * Holds a fixed description of one build engine: a Visual Studio version, an MSBuild version
 * string, an assembly file name, a buildable project's full type name and, optionally, the name of
 * a reference assembly required in the GAC. Only the constructor assigns values, because every
 * setter is private.
 */
using nCrunch.Common;
using nCrunch.TestExecution;

namespace nCrunch.Core.BuildManagement
{
    public class BuildEngineDescription
    {
        private nCrunch.TestExecution.VisualStudioVersion _visualStudioVersion;
        private string _msBuildVersionString;
        private string _assemblyFileName;
        private string _buildableProjectFullTypeName;
        private string _referenceAssemblyRequiredInGac;

        /// <summary>
        /// Stores each argument unchanged and does no validation, so any of the strings may be
        /// null. If the last argument is omitted, ReferenceAssemblyRequiredInGac stays null.
        /// </summary>
        public BuildEngineDescription(
            nCrunch.TestExecution.VisualStudioVersion visualStudioVersion,
            string msBuildVersionString,
            string assemblyFileName,
            string buildableProjectFullTypeName,
            string referenceAssemblyRequiredInGac = null)
        {
            VisualStudioVersion = visualStudioVersion;
            MSBuildVersionString = msBuildVersionString;
            AssemblyFileName = assemblyFileName;
            BuildableProjectFullTypeName = buildableProjectFullTypeName;
            ReferenceAssemblyRequiredInGac = referenceAssemblyRequiredInGac;
        }

        public nCrunch.TestExecution.VisualStudioVersion VisualStudioVersion
        {
            get { return _visualStudioVersion; }
            private set { _visualStudioVersion = value; }
        }

        public string MSBuildVersionString
        {
            get { return _msBuildVersionString; }
            private set { _msBuildVersionString = value; }
        }

        public string AssemblyFileName
        {
            get { return _assemblyFileName; }
            private set { _assemblyFileName = value; }
        }

        public string BuildableProjectFullTypeName
        {
            get { return _buildableProjectFullTypeName; }
            private set { _buildableProjectFullTypeName = value; }
        }

        /// <summary>
        /// This is null unless the caller passed the optional last constructor argument.
        /// </summary>
        public string ReferenceAssemblyRequiredInGac
        {
            get { return _referenceAssemblyRequiredInGac; }
            private set { _referenceAssemblyRequiredInGac = value; }
        }
    }
}
