/*
 * Abstracts .NET Core SDK operations: project restore returning failure text, tool and fallback
 * folder lookup, and package cache checks.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;

namespace nCrunch.Core.PlatformTypes
{
    public interface IDotNetCoreSdk
    {
        string TryRestoreReturningFailure(FilePath projectFilePath, VisualStudioVersion vsVersion);
        FilePath GetToolPath();
        DirectoryPath GetFallbackFolderPath();
        bool CheckPackageIsInstalled(UserNugetPackageDependency package);
    }
}
