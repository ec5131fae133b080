/*
 * Declares debugger operations: a temporary breakpoint at a document line, and attaching to or
 * detaching from a process by id.
 */
using nCrunch.Common.IO;
using System;

namespace nCrunch.VSAddIn
{
  public interface IVsIntegrationDebugger
  {
    void SetTemporaryBreakpoint( FilePath documentFilePath, int lineNumber );
    void AttachToProcess( int processId, Guid? debugEngine );
    void DetachFromProcess( int processId );
  }
}
