/*
 * Lists where a project change came from, such as the IDE, the file system, an external source,
 * the synchroniser or direct assignment.
 */
namespace nCrunch.Core.ChangeTracking
{
    public enum ProjectChangeSource
    {
        IDE, 
        FileSystem, 
        UseExistingProjectSource,
        External,
        FromOutsideVsProjectFileModification,
        FromProjectAssetsFileModifcation,
        ProjectUnloaded,
        Synchroniser,
        DirectAssignment
    }
}
