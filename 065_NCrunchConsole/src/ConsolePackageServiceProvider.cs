/*
 * Supplies the package services the client asks for when it runs from the console rather than
 * inside an IDE. IdeVersion is set by the caller and feeds both the descriptor and the version
 * string. Solution building is always reported as false. The menu service and every tool-window
 * factory return null, so no window is ever created.
 */
using System.ComponentModel.Design;
using nCrunch.Client;
using nCrunch.Common;

namespace NCrunch.Console
{
    public class ConsolePackageServiceProvider : IPackageServiceProvider
    {
        public IDEVersion IdeVersion { get; set; }

        public IDEDescriptor IdeDescriptor
        {
            get { return new IDEDescriptor(IdeVersion, false); } 
        }

        public string VisualStudioVersionString
        {
            // Removes every occurrence of "VS" from the version's string form and keeps the rest
            // unchanged.
            get { return IdeVersion.ToString().Replace("VS", ""); }
        }

        public bool IsSolutionBuilding
        {
            get { return false; }
        }

        public IMenuCommandService MenuCommandService
        {
            get { return null; }
        }

        public IVsWindowFrameWrapper CreateResultsToolWindow()
        {
            return null;
        }

        public IVsWindowFrameWrapper CreateMetricsToolWindow()
        {
            return null;
        }

        public IVsWindowFrameWrapper CreateProcessingQueueToolWindow()
        {
            return null;
        }

        public IVsWindowFrameWrapper CreateComponentConfigToolWindow()
        {
            return null;
        }

        public IVsWindowFrameWrapper CreateStatusIndicatorToolWindow()
        {
            return null;
        }

        public IVsWindowFrameWrapper CreateGridManagementToolWindow()
        {
            return null;
        }

        public IVsWindowFrameWrapper CreateHotSpotsWindow()
        {
            return null;
        }

        public IVsWindowFrameWrapper CreateRdiStorageInspectorWindow()
        {
            return null;
        }
    }

}
