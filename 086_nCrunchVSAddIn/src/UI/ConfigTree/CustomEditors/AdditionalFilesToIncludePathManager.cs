/*
 * Converts between absolute paths and the relative, wildcard-capable expressions used in the
 * include list, all anchored to one context directory fixed at construction. Folder picks become
 * recursive patterns, file picks become plain relative paths, and typed expressions are checked
 * against the file system through an existence checker. The checker is taken from the service
 * locator when the object is built, so it must already be registered by then. DirectoryInContext
 * exposes the anchor directory so the dialog can start its pickers there.
 */
using System;
using System.IO;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using ServiceLocator = nCrunch.Common.ServiceLocator;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
    public class AdditionalFilesToIncludePathManager
    {
        private readonly DirectoryPath _directoryInContext;
        private readonly IFileExistenceChecker _existenceChecker;

        public AdditionalFilesToIncludePathManager(DirectoryPath directoryInContext)
        {
            _directoryInContext = directoryInContext;
            _existenceChecker = ServiceLocator.Get<IFileExistenceChecker>();
        }

        /// <summary>
        /// Example: context C:\Proj and a chosen C:\Proj\src give relative path src, which becomes
        /// src\**\*. Choosing the context directory itself gives an empty relative path, which
        /// becomes **\* to match every file below it.
        /// </summary>
        public string GetDirectorySelectionExpression(DirectoryPath directoryPath)
        {
            var selectedPath = directoryPath.MakeRelativeTo(_directoryInContext);

            if (selectedPath.IsEmptyOrNull())
                return @"**\*";

            return selectedPath + @"\**\*";
        }

        public string GetFileSelectionExpression(FilePath filePath)
        {
            return filePath.MakeRelativeTo(_directoryInContext);
        }

        /// <summary>
        /// An expression is rejected when it is rooted. It is also rejected when its directory part
        /// has no * and does not exist, or when its file-name part has no * and does not exist. Any
        /// exception during resolution also returns false, so malformed input never reaches the
        /// caller as an error.
        /// </summary>
        public bool IsExpressionValid(string expression)
        {
            try
            {
                if (Path.IsPathRooted(expression))
                    return false;

                var absolutePath = PathHelper.MakeRelativePathAbsolute(expression, _directoryInContext.AbsolutePath);
                var containingDirectory = Path.GetDirectoryName(absolutePath);

                if (!containingDirectory.Contains(@"*") && !_existenceChecker.DirectoryExists(containingDirectory))
                    return false;

                if ((!Path.GetFileName(absolutePath).Contains(@"*") && !_existenceChecker.FileExists(absolutePath)))
                    return false;
            }
            catch
            {
                return false;
            }

            return true;
        }

        public DirectoryPath DirectoryInContext
        {
            get { return _directoryInContext; }
        }
    }
}
