/*
 * Provides project build XML asynchronously, through a callback that receives the project path and
 * XML, along with last-change times. It also manages per-project change subscriptions, whose
 * notifications go to the settable ChangeEventHandler; the Try methods return whether they
 * succeeded.
 */
using System;
using nCrunch.Common.IO;
using nCrunch.Compiler;

namespace nCrunch.VSAddIn.Synchronisation
{
    public interface IMSBuildProjectDataProxy
    {
        void GetBuildXmlForProjectASync(FilePath projectFilePath, Action<FilePath, BuildXml> callback);
        DateTime? GetTimeLastChangedForProject(FilePath projectFilePath);
        bool TrySubscribeToChangeEvent(FilePath projectFilePath);
        bool TryUnsubscribeFromChangeEvent(FilePath projectFilePath);
        Action<FilePath> ChangeEventHandler { get; set; }
        void UnsubscribeFromAllChangeEvents();
    }
}
