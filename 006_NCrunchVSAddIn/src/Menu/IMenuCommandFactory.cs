/*
 * Declares creating MenuCommand objects from a handler and CommandID, optionally with a
 * before-query-status handler, and getting or setting their text.
 */
using System;
using System.ComponentModel.Design;

namespace nCrunch.VSAddIn.Menu
{
  public interface IMenuCommandFactory
  {
    MenuCommand Create( EventHandler e, CommandID id );
    MenuCommand Create( EventHandler e, CommandID id, EventHandler beforeQueryStatusAction );
    string GetText( MenuCommand command );
    void SetText( MenuCommand menuCommand, string text );
  }
}
