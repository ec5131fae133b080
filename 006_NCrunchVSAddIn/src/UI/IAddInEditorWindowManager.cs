/*
 * Declares reading the current document position and running a command, given by type, with the
 * nearest marker.
 */
using System;
using nCrunch.Client.Navigation;

namespace nCrunch.VSAddIn.UI
{
  public interface IAddInEditorWindowManager
  {
    DocumentPosition GetCurrentDocumentPosition();
    void ActiveWindowExecuteCommandWithNearestMarker( Type commandType );
  }
}
