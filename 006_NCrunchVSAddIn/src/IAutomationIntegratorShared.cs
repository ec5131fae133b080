/*
 * Declares host operations: opening a document, an enabled flag and the main window handle.
 */
using nCrunch.Common.IO;
using System;

namespace nCrunch.VSAddIn
{
  public interface IAutomationIntegratorShared
  {
    void JumpToDocument( FilePath documentFilePath );

    bool IsSystemEnabled { get; }

    IntPtr GetMainWindowHandle();
  }
}
