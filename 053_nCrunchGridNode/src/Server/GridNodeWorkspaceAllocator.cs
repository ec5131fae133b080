using System;
using nCrunch.Common.IO;
using nCrunch.Core.WorkspaceManagement;

namespace nCrunch.GridNode
{
    /// <summary>
    /// On grid nodes workspaces default to the node user's local application data directory,
    /// apart from those of a client on the same machine.
    /// </summary>
    public class GridNodeWorkspaceAllocator : WorkspaceAllocator
    {
        public override DirectoryPath GetDefaultWorkspaceBasePath()
        {
            return DirectoryPath.FromSpecialFolder(Environment.SpecialFolder.LocalApplicationData).GetDirectory("NCrunch").GetDirectory("GridNodeWorkspaces");
        }
    }
}
