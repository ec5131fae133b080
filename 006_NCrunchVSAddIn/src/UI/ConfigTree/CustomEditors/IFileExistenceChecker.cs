/*
 * Declares existence checks for a file path and a directory path.
 */
namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
  public interface IFileExistenceChecker
  {
    bool FileExists( string filePath );
    bool DirectoryExists( string directoryPath );
  }
}
