/*
 * Converts absolute file and folder selections into expressions relative to one fixed context
 * directory, and checks typed expressions against the file system through an IFileExistenceChecker
 * taken from the ServiceLocator at construction.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Common.IO;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
	public class AdditionalFilesToIncludePathManager
	{
		private readonly DirectoryPath _directoryInContext;

		private readonly IFileExistenceChecker _checker;

		public AdditionalFilesToIncludePathManager(DirectoryPath directoryInContext)
		{
			_directoryInContext = directoryInContext;
			_checker = ServiceLocator.Get<IFileExistenceChecker>();
		}

		/// <summary>
		/// An empty relative path means the folder is the context directory itself, giving "**.*";
		/// a subfolder that MakeRelativeTo renders as "Docs" gives "Docs\**.*".
		/// </summary>
		public string GetDirectorySelectionExpression(DirectoryPath directoryPath)
		{
			var relativePath = directoryPath.MakeRelativeTo(_directoryInContext);

			if (relativePath.IsEmptyOrNull())
			{
				return "**.*";
			}

			return relativePath + @"\" + "**.*";
		}

		public string GetFileSelectionExpression(FilePath filePath)
		{
			return filePath.MakeRelativeTo(_directoryInContext);
		}

		/// <summary>
		/// Rooted expressions are rejected. Otherwise the expression is resolved against the
		/// context directory: its folder part must exist unless it contains '*', and its file part
		/// must exist unless it contains '*'. For example, "bin\*.dll" passes if bin exists. Any
		/// exception yields false.
		/// </summary>
		public bool IsExpressionValid(string expression)
		{
			try
			{
				if (System.IO.Path.IsPathRooted(expression))
				{
					return false;
				}

				var absoluteExpression = nCrunch.Common.PathHelper.MakeRelativePathAbsolute(expression, _directoryInContext.AbsolutePath);
				var directoryName = System.IO.Path.GetDirectoryName(absoluteExpression);
				if (!directoryName.Contains("*") && !_checker.DirectoryExists(directoryName))
				{
					return false;
				}

				var fileName = System.IO.Path.GetFileName(absoluteExpression);
				if (!fileName.Contains("*") && !_checker.FileExists(absoluteExpression))
				{
					return false;
				}

			}
			catch
			{
				return false;
			}

			return true;
		}

		public DirectoryPath DirectoryInContext { get { return _directoryInContext; } }
	}
}
