/*
 * Declares how a snapshot component gets its process loader and is prepared, within a workspace,
 * for building.
 */
using nCrunch.Compiler.Workspacing;

namespace nCrunch.Core
{
	public interface IWindowsStorePackageManager
	{
		nCrunch.Core.ProcessManagement.IProcessLoader GetProcessLoader( SnapshotComponent component );
		void PrepareWindowsStoreProjectForBuild( SnapshotComponent component, Workspace workspace );
	}
}
