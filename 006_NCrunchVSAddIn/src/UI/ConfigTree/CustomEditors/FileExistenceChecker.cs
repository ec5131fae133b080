/*
 * Answers file and directory existence checks by passing each path straight to System.IO's
 * File.Exists and Directory.Exists.
 */
using System.IO;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
  /// <summary>
  /// The file system itself, behind IFileExistenceChecker.
  /// </summary>
  public class FileExistenceChecker : IFileExistenceChecker
  {
    public bool FileExists( string filePath )
    {
      return File.Exists( filePath );
    }

    public bool DirectoryExists( string directoryPath )
    {
      return Directory.Exists( directoryPath );
    }
  }
}
