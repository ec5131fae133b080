/*
 * Restores a split container's splitter from a stored percentage and saves new positions as the
 * user drags. The constructor applies the setting, or stores a default when none is set, then
 * listens for SplitterMoved. Each move records the latest distance and restarts a 500 ms timer.
 * The setting is written only once moves pause that long, and the timer callback then stops
 * itself. Moves within the first 500 ms after construction are not stored.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;
using Timer = System.Threading.Timer;

namespace nCrunch.Client.UI
{
    public class SplitterDistanceStorage
    {
        private readonly NonComponentSetting<SplitterDistance> _splitterDistanceSetting;
        private readonly SplitContainer _splitContainer;
        /// <summary>
        /// Construction time, used to ignore splitter moves during the first 500 ms.
        /// </summary>
        private readonly DateTime _startTime;
        private bool _allowStorage;
        private Timer _callTimer;
        /// <summary>
        /// Pending value shared with the timer callback; null means nothing is waiting to be
        /// written.
        /// </summary>
        private SplitterDistance _latestDistance;

        public SplitterDistanceStorage(SplitContainer splitContainer, NonComponentSetting<SplitterDistance> splitterDistanceSetting, float defaultPercentage = 50f)
        {
            _startTime = DateTime.Now;
            _allowStorage = false;
            _splitContainer = splitContainer;
            _splitterDistanceSetting = splitterDistanceSetting;

            var splitterDistance = _splitterDistanceSetting.Get();

            // Created stopped, with due time -1. The callback writes the pending value, clears it
            // and stops the timer again.
            _callTimer = new Timer(state =>
            {
                if (_latestDistance != null)
                {
                    ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(_splitterDistanceSetting, new SnapshotSettingsTarget(false)), _latestDistance);
                    _latestDistance = null;
                    _callTimer.Change(-1, -1);
                }
            }, null, -1, -1);

            // With no stored value, storage is allowed at once, so the default percentage is
            // written through the timer created above.
            if (!splitterDistance.IsSet)
            {
                _allowStorage = true;
                splitterDistance = SplitterDistance.FromPercentage(defaultPercentage);
                StoreConfigurationSetting(splitterDistance);
            }

            var height = getSplitContainerDimension();

            // Example: a vertical split 400 pixels wide with 25 percent stored gets
            // SplitterDistance 100. A zero size leaves the distance as it is.
            if (height > 0)
                splitContainer.SplitterDistance = (int)(height * splitterDistance.Value / 100d);

            // The handler is attached after the initial assignment, so restoring the position does
            // not store it again.
            splitContainer.SplitterMoved += splitContainerOnSplitterMoved;
        }

        private int getSplitContainerDimension()
        {
            // Vertical orientation places the panels side by side, so the percentage is taken from
            // the width.
            if (_splitContainer.Orientation == Orientation.Vertical)
                return _splitContainer.Width;

            return _splitContainer.Height;
        }

        public Action OnMoveAction { get; set; }

        private void StoreConfigurationSetting(SplitterDistance splitterDistance)
        {
            if (!_allowStorage)
            {
                if (_startTime.AddMilliseconds(500) < DateTime.Now)
                    _allowStorage = true;
                else
                    return;
            }

            _latestDistance = splitterDistance;

            // Each call restarts the 500 ms countdown, so a continuous drag produces one write
            // once it pauses.
            if (_callTimer != null)
                _callTimer.Change(500, 500);
        }

        private void splitContainerOnSplitterMoved(object sender, SplitterEventArgs e)
        {
            if (OnMoveAction != null)
                ErrorHandler.DoWithErrorHandling(OnMoveAction);

            // The pixel position is converted back into a stored value relative to the current
            // container size.
            StoreConfigurationSetting(SplitterDistance.FromHeightAndDistance(getSplitContainerDimension(), _splitContainer.SplitterDistance));
        }
    }
}
