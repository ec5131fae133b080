/*
 * Turns Visual Studio solution build callbacks into DteBuildStartedEvent and DteBuildFinishedEvent
 * on EventRouter. The constructor subscribes through the solution build manager. _buildInProgress
 * pairs the events: a Begin during a build is ignored, and so is a Done or Cancel with no build
 * running. Every callback returns S_OK and never sets the cancel flag.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn
{
    public class VsBuildMonitor : IVsUpdateSolutionEvents
    {
        private const int S_OK = VSConstants.S_OK;
        private bool _buildInProgress;

        public VsBuildMonitor(IVsPackageServiceProvider serviceProvider)
        {
            uint cookie;
            var buildManager = serviceProvider.GetServiceLocal(typeof(IVsSolutionBuildManager)) as IVsSolutionBuildManager;
            buildManager.AdviseUpdateSolutionEvents(this, out cookie);
        }

        public int UpdateSolution_Begin(ref int pfCancelUpdate)
        {
            if (_buildInProgress)
                return S_OK;

            _buildInProgress = true;
            EventRouter.Publish(new DteBuildStartedEvent());
            return S_OK;
        }

        /// <summary>
        /// Done and Cancel both end a build. Example: Begin, Cancel, Done publishes started once
        /// and finished once, because Done finds the flag already cleared.
        /// </summary>
        public int UpdateSolution_Done(int fSucceeded, int fModified, int fCancelCommand)
        {
            if (!_buildInProgress)
                return S_OK;

            _buildInProgress = false;
            EventRouter.Publish(new DteBuildFinishedEvent());
            return S_OK;
        }

        public int UpdateSolution_StartUpdate(ref int pfCancelUpdate)
        {
            return S_OK;
        }

        public int UpdateSolution_Cancel()
        {
            if (!_buildInProgress)
                return S_OK;

            _buildInProgress = false;
            EventRouter.Publish(new DteBuildFinishedEvent());

            return S_OK;
        }

        public int OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy)
        {
            return S_OK;
        }
    }
}
