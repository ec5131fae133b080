/*
 * Turns configuration file content, given as a string, into new content.
 */
namespace nCrunch.Core.WorkspaceManagement
{
    public interface IConfigManipulator
    {
        string ManipulateConfigContent(string configContent);
    }
}
