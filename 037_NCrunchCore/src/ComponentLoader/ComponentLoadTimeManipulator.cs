/*
 * Adds members to a SnapshotComponent while its project loads, resolving raw paths against the
 * project file's directory. AddComponentMember first validates each path. It then drops files that
 * are in-memory build imports, that lie under a different root than the project file, or that were
 * already added. The members it keeps go into a path-keyed index that GetExistingMember reads.
 * Load failures are recorded on the component and also logged. GetMemberId builds identifiers from
 * the relative path plus the component's unique name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Core.ProjectItems;
using nCrunch.TestExecution;

namespace nCrunch.Core.ComponentLoader
{
    public class ComponentLoadTimeManipulator
    {
        private readonly SnapshotComponent _component;
        private readonly HashSet<FilePath> _inMemoryImportFilePaths;
        private readonly DirectoryPath _projectDirectory;
        /// <summary>
        /// Root of the project file; members under any other root are skipped.
        /// </summary>
        private readonly string _projectDiskDrive;
        /// <summary>
        /// Holds only members that passed every filter; used both to reject duplicates and to
        /// answer GetExistingMember.
        /// </summary>
        private readonly Dictionary<FilePath, SnapshotComponentMember> _existingMembers;

        public ComponentLoadTimeManipulator(SnapshotComponent component)
        {
            _component = component;
            _projectDiskDrive = _component.ProjFilePath.Root;
            _existingMembers = new Dictionary<FilePath, SnapshotComponentMember>();

            // Empty when the component has no BuildXml.
            _inMemoryImportFilePaths = _component.BuildXml?.InMemoryBuildImports.Select(i => i.ImportFilePath).ToHashSet() ?? new HashSet<FilePath>();
            _projectDirectory = _component.ProjFilePath.Directory;
        }

        public FilePath[] GetFilePathsRelativeToProjectDirectory(string[] paths)
        {
            // Each path is trimmed before conversion, and entries that convert to null are
            // dropped, so the result can be shorter than the input.
            return paths.Select(f => convertToFilePath(f.Trim())).Where(f => f != null).ToArray();
        }

        public FilePath GetFilePathRelativeToProjectDirectory(string path)
        {
            if (path == null)
                return null;

            return convertToFilePath(path.Trim());
        }

        private FilePath convertToFilePath(string path)
        {
            return FilePath.FromAbsoluteOrRelativePath(path, _projectDirectory);
        }

        public void AddComponentMember(SnapshotComponentMember member)
        {
            // Validation runs before the filters, so an abnormal path throws even for a file that
            // would later be skipped.
            verifyFilePath(member.FilePath);

            if ( _inMemoryImportFilePaths.Contains(member.FilePath) )
                return;

            if ( member.FilePath.Root != _projectDiskDrive )
                return;

            if (!_existingMembers.ContainsKey(member.FilePath))
            {
                _component.AddMember(member);
                _existingMembers.Add(member.FilePath, member);
            }
        }

        public void AddLoadError(Exception ex)
        {
            // A UserException contributes only its message, while any other exception contributes
            // its full ToString text, including the stack trace.
            var message = ( ex as UserException )?.Message ?? ex.ToString();
            _component.LoadErrors.Add(new ComponentLoadError {ErrorMessage = message});
            ServiceLocator.Get<IErrorHandler>().LogError("Error occurred during load of component at " + _component.ProjFilePath + ": " + message, ErrorCategory.InternalError);
        }

        public SnapshotComponentMember GetExistingMember(FilePath memberFilePath)
        {
            return _existingMembers.TryGet(memberFilePath);
        }

        private void verifyFilePath(FilePath path)
        {
            try
            {
                // The result is discarded; the call only probes whether the path can be resolved,
                // and failures are turned into UserException messages for display.
                Path.GetFullPath(path.AbsolutePath);
            }
            catch ( PathTooLongException )
            {
                throw new UserException("NCrunch was unable to load this project because it contains a file path that exceeds the internal file path or directory length limit.  The fully qualified file name must be less than 260 characters, and the directory name must be less than 248 characters.  The first file in the project to cause this error can be found at: " + path);
            }
            catch (Exception ex)
            {
                if (ex is UserException)
                    throw ex;

                throw new UserException("NCrunch was unable to load this project because it contains a file path that is structurally abnormal and cannot be handled.  The file path specified in the project causing this error is: " + path);
            }
        }

        public MemberId GetMemberId(FilePath memberFilePath)
        {
            try
            {
                // The identifier is the path relative to the project directory, then a colon, then
                // the component's unique name; if MakeRelativeTo throws IOException, the full path
                // is used instead.
                return new MemberId(memberFilePath.MakeRelativeTo(_projectDirectory) + ":" + _component.UniqueName);
            }
            catch (IOException)
            {
                return new MemberId(memberFilePath + ":" + _component.UniqueName);
            }
        }
    }
}
