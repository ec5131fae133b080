using System;
using nCrunch.Common.IO;
using nCrunch.Core.WorkspaceManagement;

namespace nCrunch.Client
{
    /// <summary>
    /// On client machines workspaces default to the user's local application data directory.
    /// </summary>
    public class ClientWorkspaceAllocator : WorkspaceAllocator
    {
        public override DirectoryPath GetDefaultWorkspaceBasePath()
        {
            return DirectoryPath.FromSpecialFolder(Environment.SpecialFolder.LocalApplicationData).GetDirectory("NCrunch").GetDirectory("Workspaces");
        }
    }
}
