/*
 * Turns a deployment attribute's Path and OutputDirectory into a source on disk and a destination
 * relative to an output directory, and copies it there when Deploy is called. TryCreate resolves
 * %VAR% tokens and relative paths against the source directory, and yields null when a path cannot
 * be resolved or names nothing on disk. A file source lands at OutputDirectory plus its file name,
 * while a directory source has its files copied into OutputDirectory itself. Copy failures are
 * logged rather than thrown.
 */
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.MSTest.Integration
{
    class MSTestDeploymentItem
    {
        private readonly string _relativeDestinationFilePath;
        private readonly DiskPath _absoluteSourceFilePath;

        public static MSTestDeploymentItem TryCreate(ReflectedAttribute definingAttribute, DirectoryPath sourceDir)
        {
            // Trailing backslashes are trimmed so GetFileName yields the last segment, e.g.
            // "Data\\" becomes "Data" instead of an empty name.
            var path = ((string)definingAttribute.GetPropertyValue("Path")).TrimEnd('\\');
            var outputDirectoryPath = ((string)definingAttribute.GetPropertyValue("OutputDirectory")).TrimEnd('\\');

            string absoluteSourceFilePath;
            string deploymentPath;
            string outputDirectory;

            try
            {
                path = EnvironmentVariableResolver.ResolveEnvironmentVariables(path);

                // When the resolved path is rooted, Path.Combine returns it unchanged and
                // sourceDir has no effect.
                absoluteSourceFilePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(sourceDir.AbsolutePath, path)); // Required to resolve partial paths relative to the source directory
                deploymentPath = System.IO.Path.Combine(outputDirectoryPath, System.IO.Path.GetFileName(path));
                outputDirectory = outputDirectoryPath;
            }
            catch (System.Exception ex)
            {
                Logger.LogLine("Deployment item {0} is erroneous: {1}", path, ex.ToString());
                return null;
            }

            // Directories are checked first and use the bare output directory as destination, so a
            // directory "Data" with OutputDirectory "X" has its files copied under X, not X\Data.
            if (System.IO.Directory.Exists(absoluteSourceFilePath))
            {
                return new MSTestDeploymentItem(DirectoryPath.FromAbsolutePath(absoluteSourceFilePath), outputDirectory);
            }
            else if (System.IO.File.Exists(absoluteSourceFilePath))
            {
                return new MSTestDeploymentItem(FilePath.FromAbsolutePath(absoluteSourceFilePath), deploymentPath);
            }

            return null;
        }

        private MSTestDeploymentItem(DiskPath absoluteSourceFilePath, string relativeDestinationFilePath)
        {
            _absoluteSourceFilePath = absoluteSourceFilePath;
            _relativeDestinationFilePath = relativeDestinationFilePath;
        }

        public void Deploy(DirectoryPath outDirectory)
        {
            try
            {
                var source = _absoluteSourceFilePath;
                var destination = source is FilePath ? (DiskPath)outDirectory.GetFile(_relativeDestinationFilePath) : outDirectory.GetDirectory(_relativeDestinationFilePath);

                if (source is DirectoryPath sourceDir)
                {
                    foreach (var sourceFile in sourceDir.GetAllFiles())
                        copyFile(sourceFile, sourceFile.Rebase(sourceDir, (DirectoryPath)destination));
                }
                else
                    copyFile((FilePath)source, (FilePath)destination);
            }
            catch (System.Exception ex)
            {
                // One failed copy stops the rest of a directory item; the error is logged instead
                // of propagating to the caller.
                Logger.LogLine("Unable to copy file {0} with destination path {1}: {2}", _absoluteSourceFilePath, _relativeDestinationFilePath, ex.ToString());
            }
        }

        private static void copyFile(FilePath copyFrom, FilePath copyTo)
        {
            Logger.LogLine("Copying file {0} to {1}", copyFrom, copyTo);

            // The parent directory is created first so that nested destination paths can be copied
            // into.
            copyTo.Directory.EnsureExists();
            copyFrom.CopyTo(copyTo, isOverwritingExistingFile: false);
        }
    }
}
