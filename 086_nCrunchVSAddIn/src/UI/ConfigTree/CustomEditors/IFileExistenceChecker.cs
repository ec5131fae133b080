/*
 * Abstracts file and directory existence checks by path, each returning a boolean.
 */
namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
    public interface IFileExistenceChecker
    {
        bool FileExists(string filePath);
        bool DirectoryExists(string directoryPath);
    }
}
