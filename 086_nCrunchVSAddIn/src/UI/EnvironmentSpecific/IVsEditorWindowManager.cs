/*
 * Returns the text content of the document window open for a given file path.
 */
namespace nCrunch.VSAddIn.UI.EnvironmentSpecific
{
    public interface IVsEditorWindowManager
    {
        string GetDocumentWindowContent(Common.IO.FilePath documentFileName);
    }
}
