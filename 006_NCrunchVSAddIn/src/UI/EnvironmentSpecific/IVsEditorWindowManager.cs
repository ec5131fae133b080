/*
 * Declares reading a document window's content as a string, by file path.
 */
using nCrunch.Common.IO;

namespace nCrunch.VSAddIn.UI.EnvironmentSpecific
{
  public interface IVsEditorWindowManager
  {
    string GetDocumentWindowContent( FilePath documentFileName );
  }
}
