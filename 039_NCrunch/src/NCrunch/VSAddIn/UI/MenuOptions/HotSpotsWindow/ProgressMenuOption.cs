/*
 * Shows queue-processing progress for the hot spots tool window as a toolbar progress bar.
 * ToolWindowMenuCreated builds the bar, hides it and subscribes to router events. Start-progress
 * and update-request events show the bar at value 1, progress events set its value, and a refresh
 * event hides it again.
 */
namespace nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow
{
    using System;
    using System.Windows.Forms;
    using nCrunch.Common.EventPiping;
    using nCrunch.Client.UI.HotSpots;

#pragma warning disable 612
    public class ProgressMenuOption : ToolWindowMenuOptionBase
	{
		public ProgressMenuOption()
        {
		    AllowVisibilityChange = false;
		}

        protected override string GetOptionText()
        {
            return Strings.ProgressOption_GetOptionText_Queue_processing_progress;
        }

        protected override int GetOptionImageIndex()
        {
            return -1;
        }

        /// <summary>
        /// The bar is only a display, so selecting it does nothing.
        /// </summary>
        protected override void OptionSelected(object sender, EventArgs e)
        {
        }

        public override void ToolWindowMenuCreated()
        {
			base.ToolWindowMenuCreated();
            
            _toolMenuItem = new ToolStripProgressBar
                {
                    ToolTipText = GetOptionText(),
                    Height = _menuOptions.ToolWindowOptionSize,
                    Width = 300,
                    Minimum = 0,
                    Maximum = 100
                };
                
            _toolMenuItem.MouseUp += ToolWindowOnMouseUp;

			// Starts hidden until a hot spots update begins.
			Hide();

            EventRouter.SubscribeTo<HotSpotsRefreshEvent>(HandleHotSpotsRefreshEvent);
            EventRouter.SubscribeTo<HotSpotsStartProgressUpdateEvent>(HandleHotSpotsStartProgressUpdateEvent);
            EventRouter.SubscribeTo<HotSpotsRequestUpdateEvent>(HandleHotSpotsRequestUpdateEvent);

            // Progress updates arrive on the UI thread because the handler writes the control's
            // Value directly.
            EventRouter.SubscribeTo<HotSpotsUpdateProgressEvent>(HandleHotSpotsUpdateProgressEvent, EventSubscriptionThread.UI, null, 100);
        }

        /// <summary>
        /// Resets the bar to 1 within its 0–100 range before the first progress event arrives.
        /// </summary>
        private void ShowProgress()
        {
            ((ToolStripProgressBar)_toolMenuItem).Value = 1;
            MakeVisible();
        }

        private void HandleHotSpotsRefreshEvent(HotSpotsRefreshEvent d)
        {
            Hide();
        }

        void HandleHotSpotsStartProgressUpdateEvent(HotSpotsStartProgressUpdateEvent d)
        {
            ShowProgress();
        }

        void HandleHotSpotsRequestUpdateEvent(HotSpotsRequestUpdateEvent d)
        {
            ShowProgress();
        }

        /// <summary>
        /// d.Progress must lie between 0 and 100; ToolStripProgressBar.Value throws
        /// ArgumentOutOfRangeException outside that range.
        /// </summary>
        void HandleHotSpotsUpdateProgressEvent(HotSpotsUpdateProgressEvent d)
        {
            ((ToolStripProgressBar) _toolMenuItem).Value = d.Progress;
        }
	}
}
