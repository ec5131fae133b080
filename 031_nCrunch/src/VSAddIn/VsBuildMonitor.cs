/*
 * Turns solution build notifications from the Visual Studio build manager into one
 * DteBuildStartedEvent and one DteBuildFinishedEvent per build. The _buildInProgress flag makes
 * repeated begin calls, or a cancel followed by done, publish no extra events.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn
{
    public class VsBuildMonitor : IVsUpdateSolutionEvents
    {
        /// <summary>
        /// True between a published start and its matching finish.
        /// </summary>
        private bool _buildInProgress;
        private const int S_OK = 0;

        public VsBuildMonitor(IVsPackageServiceProvider serviceProvider)
        {
            var buildManager = serviceProvider.GetServiceLocal(typeof (IVsSolutionBuildManager)) as IVsSolutionBuildManager;
            uint eventCookie;
            buildManager.AdviseUpdateSolutionEvents(this, out eventCookie);
        }

        public int UpdateSolution_Begin(ref int pfCancelUpdate)
        {
            if (_buildInProgress)
                return S_OK;

            _buildInProgress = true;
            EventRouter.Publish(new DteBuildStartedEvent());

            return S_OK;
        }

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

        /// <summary>
        /// Cancel ends a build the same way Done does: whichever arrives first publishes the
        /// finished event, and the other is then ignored.
        /// </summary>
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
