/*
 * Exposes the hosting IDE's version, descriptor and version string, whether a solution build is
 * running, and the menu command service. Its factory methods each create one tool window and
 * return it behind IVsWindowFrameWrapper, so callers only need to call Show on the result.
 */
using System.ComponentModel.Design;
using nCrunch.Common;

namespace nCrunch.Client
{
    /// <summary>
    /// Handles getting 'package-level' services from Visual Studio
    /// </summary>
    public interface IPackageServiceProvider
    {
        IDEVersion IdeVersion { get; }
        IDEDescriptor IdeDescriptor { get; }
        string VisualStudioVersionString { get; }
        bool IsSolutionBuilding { get; }
        IMenuCommandService MenuCommandService { get; }
        IVsWindowFrameWrapper CreateResultsToolWindow();
        IVsWindowFrameWrapper CreateMetricsToolWindow();
        IVsWindowFrameWrapper CreateProcessingQueueToolWindow();
        IVsWindowFrameWrapper CreateComponentConfigToolWindow();
        IVsWindowFrameWrapper CreateStatusIndicatorToolWindow();
        IVsWindowFrameWrapper CreateGridManagementToolWindow();
        IVsWindowFrameWrapper CreateHotSpotsWindow();
        IVsWindowFrameWrapper CreateRdiStorageInspectorWindow();
    }
}
