/*
 * Runs the base binding-redirect scan on a supplied dotnet tool directory. The empty subdirectory
 * passed to the base is only read by the GetMSBuildPath it replaces.
 */
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.Core.BuildManagement
{
    public class DotNetBindingRedirectBuilder : BindingRedirectBuilder
    {
        private readonly DirectoryPath _dotNetToolPath;

        public DotNetBindingRedirectBuilder(IDEVersion ideVersion, DirectoryPath dotNetToolPath) : base(ideVersion, "")
        {
            _dotNetToolPath = dotNetToolPath;
        }

        protected override DirectoryPath GetMSBuildPath()
        {
            return _dotNetToolPath;
        }
    }
}
