/*
 * Builds an on-disk workspace copy of a snapshot component and keeps it up to date.
 * CreateWorkspaceForComponent makes an empty Workspace with its maps and error list.
 * PopulateWorkspaceForComponent picks a project base directory deep enough to hold every relevant
 * file, writes the in-memory build imports and member files, and can copy assembly references with
 * their satellite resources. UpdateExistingWorkspaceForComponent either rebuilds everything when
 * that base directory would change, or deletes removed entries and rewrites those whose version
 * changed. Both entry points store the workspace in _workspace, which the private helpers read.
 * Many failures are caught and added to Workspace.Errors instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Compiler.Workspacing;
using nCrunch.Core.ProjectItems;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;
using Math = System.Math;

namespace nCrunch.Core.WorkspaceManagement
{
    public class WorkspaceBuilder
    {
        /// <summary>
        /// The workspace being populated or updated. It is set at the start of
        /// PopulateWorkspaceForComponent and UpdateExistingWorkspaceForComponent, and read by every
        /// helper that aligns paths or records errors.
        /// </summary>
        private Workspace _workspace;

        public Workspace CreateWorkspaceForComponent(SnapshotComponent component, DirectoryPath workspacePath)
        {
            // Only builds the object and writes nothing to disk. References go under a
            // "_ncrunchreferences" subdirectory. SourceProjectBasePath is the project file's
            // directory, which later path alignment treats as the source root to map into the
            // workspace.
            return new Workspace {ReferencedAssemblyStorageDirectory = workspacePath.GetDirectory("_ncrunchreferences"), Path = workspacePath, OriginalClientMemberFilePathsByWorkspaceFilePath = new Dictionary<FilePath, FilePath>(), MembersBySnapshotComponentMemberId = new Dictionary<MemberId, WorkspaceMember>(), AssemblyReferencesByOriginalPath = new Dictionary<FilePath, WorkspaceAssemblyReference>(), Errors = new List<WorkspaceError>(), ComponentUniqueName = component.UniqueName, SourceProjectBasePath = component.ProjFilePath.Directory};
        }

        /// <summary>
        /// Fills in the workspace passed in and returns that same instance.
        /// </summary>
        public Workspace PopulateWorkspaceForComponent(SnapshotComponent component, Workspace workspace)
        {
            _workspace = workspace;

            // This must be set before any alignFilePathWithWorkspace call, because aligning maps
            // paths onto ProjectBaseDirectory.
            _workspace.ProjectBaseDirectory = getProjectBasePath(component);

            // This uses the same root check as getFilePathsToConsiderForWorkspace, so the solution
            // is only placed when the base-path depth already allowed for it.
            if (component.SolutionFilePath != null && component.SolutionFilePath.Root == component.ProjFilePath.Root)
                _workspace.SolutionDirectory = alignFilePathWithWorkspace(component.SolutionFilePath).Directory;

            _workspace.ProjectBaseDirectory.EnsureExists();

            writeInMemoryImportsToDisk(component.BuildXml.InMemoryBuildImports);
            // Members with no file path have nothing to write and are filtered out.
            writeMembersToDisk(component.Members.Where(x => x.FilePath != null));

            // Copying references is switched by a per-component setting; without it,
            // AssemblyReferencesByOriginalPath stays empty.
            if (component.Settings.Get(ServiceLocator.Get<CoreSettings>().IncludeStaticReferencesInWorkspace))
                writeAssemblyReferencesToDisk(component.AssemblyReferences);

            return _workspace;
        }

        /// <summary>
        /// Finds how many levels below the workspace root the project directory must sit, so that
        /// files above the project directory still land inside the workspace. Example: base
        /// C:\src\app\proj, and the farthest file shares all but two of its directories. Then
        /// needed is 2, the last two segments "app" and "proj" are appended, and the result is
        /// W\app\proj.
        /// </summary>
        private DirectoryPath getProjectBasePath(SnapshotComponent component)
        {
            // With no source base there is nothing to measure against, so the workspace root
            // itself is used.
            if (_workspace.SourceProjectBasePath == null)
                return _workspace.Path;

            var neededWorkspaceDirectories = 0;
            foreach (var filePath in getFilePathsToConsiderForWorkspace(component))
            {
                var numberOfCommonDirectories = DirectoryPath.GetNumberOfCommonDirectories(_workspace.SourceProjectBasePath, filePath.Directory);
                // Keeps the largest shortfall over all files. A file inside the project directory
                // shares every directory and contributes 0.
                neededWorkspaceDirectories = Math.Max(neededWorkspaceDirectories, _workspace.SourceProjectBasePath.GetNumberOfDirectories() - numberOfCommonDirectories);
            }

            var projectBasePathSegments = _workspace.SourceProjectBasePath.AbsolutePath.Split('\\', '/');

            var workspaceProjectBasePath = _workspace.Path.AbsolutePath;

            // Appends the last neededWorkspaceDirectories segments. When needed is 0 the loop does
            // not run and the workspace path is returned unchanged.
            for (var i = projectBasePathSegments.Length - neededWorkspaceDirectories; i < projectBasePathSegments.Length; i++)
            {
                // Segments were split on either separator but are always joined with a backslash.
                workspaceProjectBasePath = workspaceProjectBasePath + "\\" + projectBasePathSegments[i];
            }

            return DirectoryPath.FromAbsolutePath(workspaceProjectBasePath);
        }

        /// <summary>
        /// Gathers every file whose workspace location must fit under the workspace root: the
        /// foreground build output assembly, the solution file, the in-memory imports and the
        /// member files.
        /// </summary>
        private IList<FilePath> getFilePathsToConsiderForWorkspace(SnapshotComponent component)
        {
            var paths = new List<FilePath>();

            if (component.LoadOutput.ForegroundBuildOutputPath != null)
                paths.Add(component.LoadOutput.ForegroundBuildOutputPath.GetFile(component.LoadOutput.AssemblyNameInBuildXml ?? component.ProjFilePath.GetFileName()));

            if (component.SolutionFilePath != null && component.SolutionFilePath.Root == component.ProjFilePath.Root)
                paths.Add(component.SolutionFilePath);

            foreach (var import in component.BuildXml.InMemoryBuildImports)
            {
                paths.Add(import.ImportFilePath);
            }

            foreach (var member in component.Members.Where(x => x.FilePath != null))
            {
                try
                {
                    paths.Add(member.FilePath);
                }
                catch (System.IO.PathTooLongException)
                {
                }
            }

            return paths;
        }

        /// <summary>
        /// If the storage directory cannot be created, one error is recorded and no reference is
        /// copied. SDK and non-relocatable references are never copied.
        /// </summary>
        private void writeAssemblyReferencesToDisk(IEnumerable<AssemblyReference> referencePaths)
        {
            try
            {
                _workspace.ReferencedAssemblyStorageDirectory.EnsureExists();
            }
            catch (Exception e)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(e);
                _workspace.Errors.Add(new WorkspaceError {Message = string.Format("Could not create the directory {0} due to error: {1}", _workspace.ReferencedAssemblyStorageDirectory, e)});
                return;
            }

            foreach (var reference in referencePaths.Where(r => !r.File.IsSDKReference && !r.File.IsNotRelocatable))
            {
                try
                {
                    copyAssemblyReferenceToWorkspace(reference);
                }
                catch (Exception caught)
                {
                    ServiceLocator.Get<IErrorHandler>().LogException(caught);
                    _workspace.Errors.Add(new WorkspaceError {Message = string.Format("Could not copy the reference {0} into the workspace due to error {1}", reference, caught)});
                    // The first exception ends the loop, so later references are left uncopied.
                    return;
                }   
            }
        }

        /// <summary>
        /// Writes each import at its aligned workspace path. The first failure is recorded and the
        /// remaining imports are not written.
        /// </summary>
        private void writeInMemoryImportsToDisk(InMemoryBuildImport[] inMemoryBuildImports)
        {
            foreach (var import in inMemoryBuildImports)
            {
                Logger.LogLine("Writing in-memory import {0} to workspace", import.ImportFilePath);
                try
                {
                    var realizedPath = alignFilePathWithWorkspace(import.ImportFilePath);
                    import.WriteToDisk(realizedPath);
                }
                catch (Exception e)
                {
                    ServiceLocator.Get<IErrorHandler>().LogException(e);
                    _workspace.Errors.Add(new WorkspaceError {Message = string.Format("Could not write the in-memory build import {0} into the workspace due to error {1}", import.ImportFilePath, e)});
                    return;
                }
            }
        }

        /// <summary>
        /// A reference whose source file does not exist is skipped without an error. The map entry,
        /// keyed by the original path, is added or replaced only when the copy returned a target
        /// path.
        /// </summary>
        private void copyAssemblyReferenceToWorkspace(AssemblyReference reference)
        {
            if (reference.File.Path.Exists())
            {
                bool isBCLReference;
                var targetPath = copyReferenceIntoWorkspace(reference, out isBCLReference);

                if (targetPath != null)
                {
                    _workspace.AssemblyReferencesByOriginalPath[reference.File.Path] = new WorkspaceAssemblyReference
                                                                                       {
                                                                                           OriginalFilePath = reference.File.Path, 
                                                                                           FilePathInWorkspace = targetPath, 
                                                                                           Version = reference.Version, 
                                                                                           IsIndirectReference = reference.File.IsIndirectReference,
                                                                                           IsBCLRedirectedReference = isBCLReference
                                                                                       };
                }
            }
        }

        /// <summary>
        /// Returns the workspace path of the copied assembly, or null after recording an error.
        /// When an ensureRedirect.xml file sits beside the source, the assembly goes into its own
        /// folder named after the file, with the flag file copied there too, for example
        /// _ncrunchreferences\Foo.dll\Foo.dll, and the out flag is set to true.
        /// </summary>
        private FilePath copyReferenceIntoWorkspace(AssemblyReference reference, out bool isBCLRedirectedReference)
        {
            isBCLRedirectedReference = false;

            var sourcePath = reference.File.Path;
            var targetFileName = sourcePath.GetFileName();

            FilePath targetPath = null;
            FilePath bclRedirectFilePath = reference.File.Path.Directory.GetFile("\\ensureRedirect.xml");

            try
            {
                if (bclRedirectFilePath.Exists())
                {
                    //BCL fix
                    targetPath = _workspace.ReferencedAssemblyStorageDirectory.GetDirectory(targetFileName).GetFile(targetFileName);
                    targetPath.Directory.EnsureExists();
                    Logger.LogLine("Copying assembly reference redirection flag file {0} into workspace at directory {1}", bclRedirectFilePath, targetPath.Directory);
                    bclRedirectFilePath.CopyTo(targetPath.Directory, false);

                    isBCLRedirectedReference = true;
                }
                else
                {
                    targetPath = _workspace.ReferencedAssemblyStorageDirectory.GetFile(targetFileName);
                }

                Logger.LogLine("Copying assembly reference {0} into workspace at {1} (BCL={2})", sourcePath, targetPath, isBCLRedirectedReference);

                // This check records and logs an error but does not prevent the copy below.
                if (!targetPath.IsContainedInDirectory(ServiceLocator.Get<IWorkspaceAllocator>().GetWorkspaceBasePathForThisProcess()))
                {
                    var workspaceError = new WorkspaceError {Message = "An attempt was made to copy the assembly '" + sourcePath + "' to '" + targetPath + "', which is a path outside NCrunch's workspace area.  Check that your build process is functioning normally and does not contain absolute file path or assembly references."};
                    _workspace.Errors.Add(workspaceError);
                    ServiceLocator.Get<IErrorHandler>().LogError(workspaceError.ToString());
                }

                // The same file-lock policy is used for the main assembly and its satellites.
                var lockingMode = ServiceLocator.Get<SnapshotFileCopyPolicy>().WaitForFileLocks;
                sourcePath.CopyTo(targetPath, lockingMode);
                copySatelliteAssemblies(sourcePath, targetPath, lockingMode);
            }
            catch (Exception ex)
            {
                // Any exception in the block, including one from a satellite copy, ends here with
                // a generic locking message and a null result.
                Logger.LogLine(ex.ToString());
                _workspace.Errors.Add(new WorkspaceError {Message = "An error occurred while trying to copy a referenced assembly from '" + sourcePath + "' to '" + targetPath + "'.  Usually this is caused by file locking from processes outside of NCrunch's control."});
                return null;
            }

            return targetPath;
        }

        /// <summary>
        /// Treats every immediate subdirectory of the source assembly's folder as a possible
        /// culture folder. Example: for Foo.dll with de\Foo.resources.dll, the satellite is copied
        /// to de\Foo.resources.dll beside the target, and the folder is created as needed.
        /// </summary>
        private void copySatelliteAssemblies(FilePath copySource, FilePath copyTarget, bool waitForFileLocks)
        {
            var satelliteFileName = copySource.GetExtensionlessFileName() + ".resources.dll";

            foreach (var cultureDirectory in copySource.Directory.GetDirectories())
            {
                var possibleSatelliteFile = cultureDirectory.GetFile(satelliteFileName);
                if (possibleSatelliteFile.Exists())
                {
                    var targetFile = copyTarget.Directory.GetDirectory(cultureDirectory.GetName()).GetFile(satelliteFileName);
                    targetFile.Directory.EnsureExists();
                    possibleSatelliteFile.CopyTo(targetFile, waitForFileLocks);
                }
            }
        }

        private void writeMembersToDisk(IEnumerable<SnapshotComponentMember> members)
        {
            foreach (var member in members)
            {
                writeMemberToDisk(member);
            }
        }

        /// <summary>
        /// Aligns the member's path, writes the file, and only then registers it in both workspace
        /// maps. Invalid characters or an over-long path during alignment or writing produce
        /// specific errors and return early. Any other exception falls to the outer catch and
        /// becomes a generic error.
        /// </summary>
        private void writeMemberToDisk(SnapshotComponentMember member)
        {
            try
            {
                DirectoryPath filePathDirectory = null;
                FilePath alignedFilePath = null;
                FilePath originalFilePath = null;
                try
                {
                    originalFilePath = member.FilePath;
                    alignedFilePath = alignFilePathWithWorkspace(originalFilePath);
                    filePathDirectory = alignedFilePath.Directory;
                }
                catch (NotSupportedException)
                {
                    storeInvalidCharactersInFilePathError(member);
                    return;
                }
                catch (System.IO.PathTooLongException)
                {
                    storeFilePathTooLongError(member);
                    return;
                }

                filePathDirectory.EnsureExists();
                var workspaceMember = new WorkspaceMember
                                      {
                                          PhysicalFilePath = alignedFilePath,
                                          SnapshotComponentMemberId = member.Id,
                                          SnapshotComponentMemberVersion = member.Version
                                      };

                Logger.LogLine("Writing new workspace member {0} (version {1})", workspaceMember.PhysicalFilePath, workspaceMember.SnapshotComponentMemberVersion);

                try
                {
                    member.WriteToFile(alignedFilePath);
                }
                catch (System.IO.PathTooLongException)
                {
                    storeFilePathTooLongError(member);
                    return;
                }

                _workspace.OriginalClientMemberFilePathsByWorkspaceFilePath[workspaceMember.PhysicalFilePath] = member.FilePathOnClient;
                // Add throws if the id is already present; the outer catch records that as an
                // error after the file has already been written.
                _workspace.MembersBySnapshotComponentMemberId.Add(workspaceMember.SnapshotComponentMemberId, workspaceMember);
            }
            catch (Exception e)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(e);
                _workspace.Errors.Add(new WorkspaceError {Message = string.Format("The file '{0}' could not be written to the workspace due to error: {1}", member.FilePath, e)});
            }
        }

        private void storeFilePathTooLongError(SnapshotComponentMember member)
        {
            Logger.LogLine("Path for workspace member {0} is too long", member.FilePath);
            _workspace.Errors.Add(new WorkspaceError {Message = string.Format("The file '{0}' has a length that exceeds the 259 character limit when it is copied to the NCrunch workspace.  You can resolve this problem by either moving the file closer to its project root or by changing the NCrunch workspace base path to be closer to the root directory of your drive.", member.FilePath)});
        }

        private void storeInvalidCharactersInFilePathError(SnapshotComponentMember member)
        {
            Logger.LogLine("Path for workspace member {0} contains invalid characters", member.FilePath);
            _workspace.Errors.Add(new WorkspaceError {Message = string.Format("The file '{0}' contains invalid characters when it is copied to the NCrunch workspace.", member.FilePath)});
        }

        /// <summary>
        /// Maps a source path from SourceProjectBasePath onto ProjectBaseDirectory, so a file's
        /// position relative to the project directory is kept inside the workspace.
        /// </summary>
        private FilePath alignFilePathWithWorkspace(FilePath fullFilePath)
        {
            return fullFilePath.Rebase(_workspace.SourceProjectBasePath, _workspace.ProjectBaseDirectory);
        }

        /// <summary>
        /// The workspace is passed by ref because the rebuild branch replaces it with a new
        /// instance, which the caller then receives. Errors from the previous run are discarded.
        /// </summary>
        public void UpdateExistingWorkspaceForComponent(SnapshotComponent component, ref Workspace workspace)
        {
            _workspace = workspace;
            _workspace.Errors = new List<WorkspaceError>();

            // A changed depth would leave every existing member path wrong. So the whole workspace
            // directory is deleted and rebuilt at the same path.
            if (getProjectBasePath(component) != workspace.ProjectBaseDirectory)
            {
                workspace.Path.Delete();
                workspace = CreateWorkspaceForComponent(component, workspace.Path);
                PopulateWorkspaceForComponent(component, workspace);
            }
            else
            {
                // Deleting before writing matters when a removed member and a new member share a
                // path. The new file is written after the old one is deleted, rather than being
                // deleted afterwards.
                deleteRemovedMembers(component, workspace);
                updateAndAddMembers(component, workspace);

                if (component.Settings.Get(ServiceLocator.Get<CoreSettings>().IncludeStaticReferencesInWorkspace))
                {
                    deleteRemovedAssemblyReferences(component, workspace);
                    updateAndAddAssemblyReferences(component, workspace);
                }
            }
        }

        /// <summary>
        /// Existing members are rewritten at their stored path only when the version differs. Their
        /// location is not recomputed. Ids not yet in the workspace go through writeMemberToDisk.
        /// </summary>
        private void updateAndAddMembers(SnapshotComponent component, Workspace workspace)
        {
            foreach (var member in component.Members)
            {
                WorkspaceMember existingWorkspaceMember;
                if (workspace.MembersBySnapshotComponentMemberId.TryGetValue(member.Id, out existingWorkspaceMember))
                {
                    if (existingWorkspaceMember.SnapshotComponentMemberVersion != member.Version)
                    {
                        Logger.LogLine("Updating workspace member {0} from version {1} to version {2}", existingWorkspaceMember.PhysicalFilePath, existingWorkspaceMember.SnapshotComponentMemberVersion, member.Version);
                        member.WriteToFile(existingWorkspaceMember.PhysicalFilePath);
                        existingWorkspaceMember.SnapshotComponentMemberVersion = member.Version;
                    }
                }
                else
                {
                    writeMemberToDisk(member);
                }
            }
        }

        /// <summary>
        /// The stored version moves forward only when the recopy succeeds, so a failed copy is
        /// attempted again on the next update. New references take the full copy path, which also
        /// records them in the map.
        /// </summary>
        private void updateAndAddAssemblyReferences(SnapshotComponent component, Workspace workspace)
        {
            foreach (var reference in component.AssemblyReferences.Where(r => !r.File.IsSDKReference && !r.File.IsNotRelocatable))
            {
                WorkspaceAssemblyReference existingWorkspaceReference;
                if (workspace.AssemblyReferencesByOriginalPath.TryGetValue(reference.File.Path, out existingWorkspaceReference))
                {
                    if (existingWorkspaceReference.Version != reference.Version)
                    {
                        Logger.LogLine("Updating assembly reference {0} from version {1} to version {2}", reference.File.Path, existingWorkspaceReference.Version, reference.Version);

                        bool isBCLReference;
                        if (copyReferenceIntoWorkspace(reference, out isBCLReference) != null)
                        {
                            existingWorkspaceReference.Version = reference.Version;
                        }
                    }
                }
                else
                {
                    copyAssemblyReferenceToWorkspace(reference);
                }
            }
        }

        private static void deleteRemovedMembers(SnapshotComponent component, Workspace workspace)
        {
            // ToList materialises the removed ids first, because the loop removes entries from the
            // dictionary being enumerated.
            foreach (var memberId in workspace.MembersBySnapshotComponentMemberId.Keys.Except(component.Members.Select(m => m.Id)).ToList())
            {
                var workspaceMember = workspace.MembersBySnapshotComponentMemberId[memberId];
                
                workspaceMember.PhysicalFilePath.Delete();

                // Both maps are cleaned so that neither keeps pointing at the deleted file.
                workspace.OriginalClientMemberFilePathsByWorkspaceFilePath.Remove(workspaceMember.PhysicalFilePath);
                workspace.MembersBySnapshotComponentMemberId.Remove(workspaceMember.SnapshotComponentMemberId);
            }
        }

        private void deleteRemovedAssemblyReferences(SnapshotComponent component, Workspace workspace)
        {
            // Keys with no matching current non-SDK reference path are removed. Every related file
            // of the workspace copy is deleted before the map entry is dropped.
            foreach (var existingReferencePath in workspace.AssemblyReferencesByOriginalPath.Keys.Except(component.AssemblyReferences.Where(r => !r.File.IsSDKReference).Select(r => r.File.Path)).ToList())
            {
                foreach (var file in workspace.AssemblyReferencesByOriginalPath[existingReferencePath].FilePathInWorkspace.GetRelatedFiles())
                {
                    Logger.LogLine("Deleting removed reference file {0} from workspace", file);
                    file.Delete();
                }

                workspace.AssemblyReferencesByOriginalPath.Remove(existingReferencePath);
            }
        }
    }
}
