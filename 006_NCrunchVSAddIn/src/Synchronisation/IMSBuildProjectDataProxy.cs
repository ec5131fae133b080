/*
 * Declares access to MSBuild project data keyed by project file path. Build XML arrives
 * asynchronously through a callback that receives the path and the XML. Change subscriptions
 * report success as a bool, and changes are delivered to ChangeEventHandler.
 */
using nCrunch.Common.IO;
using nCrunch.Compiler;
using System;

namespace nCrunch.VSAddIn.Synchronisation
{
  public interface IMSBuildProjectDataProxy
  {
    void GetBuildXmlForProjectASync( FilePath projectFilePath, Action<FilePath, BuildXml> callback );
    DateTime? GetTimeLastChangedForProject( FilePath projectFilePath );

    bool TrySubscribeToChangeEvent( FilePath projectFilePath );
    bool TryUnsubscribeFromChangeEvent( FilePath projectFilePath );
    Action<FilePath> ChangeEventHandler { get; set; }
    void UnsubscribeFromAllChangeEvents();
  }
}
