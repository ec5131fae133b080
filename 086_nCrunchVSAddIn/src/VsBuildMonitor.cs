/*
 * Turns Visual Studio solution-update callbacks into build events on EventRouter: one started
 * event when an update begins, and one finished event when it completes or is cancelled. A single
 * flag pairs these events. A repeated begin publishes nothing, and a done or cancel with no build
 * open publishes nothing. Every callback returns S_OK and none sets the cancel flag.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common.EventPiping;
using nCrunch.VSAddIn;

namespace nCrunch.VSAddIn
{
    public class VsBuildMonitor : IVsUpdateSolutionEvents
    {
        /// <summary>
        /// True from a published start until Done or Cancel publishes the matching finish.
        /// </summary>
        private bool _buildInProgress;

        public int UpdateSolution_Begin(ref int pfCancelUpdate)
        {
            if (_buildInProgress)
                return VSConstants.S_OK;

            _buildInProgress = true;
            EventRouter.Publish(new DteBuildStartedEvent());
            return VSConstants.S_OK;
        }

        public int UpdateSolution_Done(int fSucceeded, int fModified, int fCancelCommand)
        {
            if (!_buildInProgress)
                return VSConstants.S_OK;

            _buildInProgress = false;
            EventRouter.Publish(new DteBuildFinishedEvent());
            return VSConstants.S_OK;
        }

        public int UpdateSolution_StartUpdate(ref int pfCancelUpdate)
        {
            return VSConstants.S_OK;
        }

        public int UpdateSolution_Cancel()
        {
            if (!_buildInProgress)
                return VSConstants.S_OK;

            _buildInProgress = false;
            EventRouter.Publish(new DteBuildFinishedEvent());
            return VSConstants.S_OK;
        }

        public int OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy)
        {
            return VSConstants.S_OK;
        }
    }
}
