/*
 * A bordered panel starts hidden, shows progress as events arrive, and either reports back or
 * hides when the activity ends. Initialise sets the callback, the optional Cancel link, the
 * colours and both event subscriptions, so it has to run before any update can reach the control.
 * Dispose removes those subscriptions. The tracked activity id is the state shared by
 * progressUpdated, cancel and SetProgressActivityId. While the id is null, the first event of a
 * targeted type claims it. Completion or Cancel clears it again.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using nCrunch.Client.ProgressReporting;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.Core.Events;

namespace nCrunch.VSAddIn.WpfUI
{
    /// <summary>
    /// The WPF counterpart of LoadingJellybean, placed on the editor's canvas: shows the title
    /// and detail of one progress activity (the first of the targeted types to report, or the one
    /// assigned) with an optional Cancel link, and calls back when the activity completes.
    /// </summary>
    public class WpfLoadingJellybean : Border, IDisposable
    {
        private readonly TextBlock _titleText = new TextBlock { FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center };
        private readonly TextBlock _detailText = new TextBlock { TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _cancelText = new TextBlock { TextAlignment = TextAlignment.Center };
        private ProgressActivityType[] _targetedActivityTypes;
        private Action _onProgressComplete;
        private Guid? _progressActivityId;

        public WpfLoadingJellybean()
        {
            // The panel starts collapsed and becomes visible only when an update for its activity
            // arrives.
            Width = 260;
            Padding = new Thickness(5);
            BorderThickness = new Thickness(1);
            Visibility = Visibility.Collapsed;

            var content = new StackPanel();
            content.Children.Add(_titleText);
            content.Children.Add(_detailText);
            content.Children.Add(_cancelText);
            Child = content;
        }

        /// <summary>
        /// allowCancel adds the Cancel link, and targetedActivityTypes lists the types an
        /// unassigned control may claim. Both subscriptions deliver on the UI thread, so the
        /// handlers set the text blocks and visibility directly.
        /// </summary>
        public void Initialise(bool allowCancel, Action onProgressComplete, params ProgressActivityType[] targetedActivityTypes)
        {
            _onProgressComplete = onProgressComplete;
            _targetedActivityTypes = targetedActivityTypes;

            if (allowCancel)
            {
                var cancelLink = new System.Windows.Documents.Hyperlink(new Run("Cancel"));
                cancelLink.Click += (sender, e) => ErrorHandler.DoWithErrorHandling(cancel);
                _cancelText.Inlines.Add(cancelLink);
            }

            bindToColors();
            EventRouter.SubscribeTo<ProgressUpdatedEvent>(progressUpdated, EventSubscriptionThread.UIThread);
            EventRouter.SubscribeTo<UIColorsChangedEvent>(colorsChanged, EventSubscriptionThread.UIThread);
        }

        /// <summary>
        /// Assigning an id ties the control to that activity, so its events are shown whatever
        /// their type, with no targeted-type check.
        /// </summary>
        public void SetProgressActivityId(Guid progressActivityId)
        {
            _progressActivityId = progressActivityId;
        }

        /// <summary>
        /// Only collapses the panel; the tracked id and subscriptions stay, so a later update for
        /// the same activity shows the panel again.
        /// </summary>
        public void HideContent()
        {
            Visibility = Visibility.Collapsed;
        }

        public void Dispose()
        {
            EventRouter.UnsubscribeFrom<ProgressUpdatedEvent>(progressUpdated);
            EventRouter.UnsubscribeFrom<UIColorsChangedEvent>(colorsChanged);
        }

        private void progressUpdated(ProgressUpdatedEvent e)
        {
            // Example: with targets {A} and no id, an event of type B is ignored and the first of
            // type A sets the id; later events from other A activities then fail the id check
            // below.
            if (!_progressActivityId.HasValue)
            {
                if (!_targetedActivityTypes.Contains(e.Type))
                    return;
                _progressActivityId = e.ProgressActivityId;
            }

            if (e.ProgressActivityId != _progressActivityId.Value)
                return;

            // The id is cleared before the callback runs, so a later targeted event can claim a
            // new activity; visibility is left unchanged here.
            if (e.IsComplete)
            {
                _progressActivityId = null;
                _onProgressComplete?.Invoke();
                return;
            }

            _titleText.Text = e.TitleText;
            _detailText.Text = e.DetailText;
            Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Publishes a cancel request only when an activity is tracked, then forgets it and hides;
        /// a later report of a targeted type can claim an activity again.
        /// </summary>
        private void cancel()
        {
            if (_progressActivityId.HasValue)
                EventRouter.Publish(new RequestCancelledEvent(_progressActivityId.Value));
            _progressActivityId = null;
            HideContent();
        }

        private void colorsChanged(UIColorsChangedEvent e)
        {
            bindToColors();
        }

        /// <summary>
        /// Runs once from Initialise and again on every colour change; the border uses the
        /// foreground's Tint against the background with 50.
        /// </summary>
        private void bindToColors()
        {
            var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();
            var foreground = new SolidColorBrush(colorCoordinator.CurrentForegroundColor.ToWpfColor());
            Background = new SolidColorBrush(colorCoordinator.CurrentBackgroundColor.ToWpfColor());
            BorderBrush = new SolidColorBrush(colorCoordinator.CurrentForegroundColor.Tint(colorCoordinator.CurrentBackgroundColor, 50).ToWpfColor());
            _titleText.Foreground = _detailText.Foreground = _cancelText.Foreground = foreground;
        }
    }
}
