/*
 * Allocates workspace directories and reports the workspace base path, both in general and for
 * this process.
 */
using nCrunch.Common.IO;

namespace nCrunch.Core.WorkspaceManagement
{
    public interface IWorkspaceAllocator
    {
        DirectoryPath AllocateWorkspace();
        DirectoryPath GetWorkspaceBasePath();
        DirectoryPath GetWorkspaceBasePathForThisProcess();
    }
}
