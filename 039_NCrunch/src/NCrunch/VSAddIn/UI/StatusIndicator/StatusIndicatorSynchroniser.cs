/*
 * Keeps the status indicator window in step with the task queue. Queue, processing, abort and
 * unqueue events and window resizes are subscribed on a background thread, and each one calls the
 * inherited RefreshData. CreateUpdateEvent reads the current IStatusIndicatorProjection and turns
 * it into a StatusIndicatorUpdatedEvent. That event carries a headline figure, descriptive text,
 * an indicator colour, timing text and, when a projection exists, a timeline bitmap. The bitmap's
 * size and orientation come from the last resize event, through m_width, m_height and
 * m_isVertical, which the drawing methods share.
 */
using System;
using System.Drawing;
using System.Linq;
using nCrunch.Client.Processing;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.DataAwareSynchronisation;
using nCrunch.Core.LightweightColor;
using nCrunch.Client.Model;

namespace nCrunch.VSAddIn.UI.StatusIndicator
{
    public class StatusIndicatorSynchroniser : DataAwareWindowSynchroniser<StatusIndicatorWindow>
    {
        /// <summary>
        /// Bitmap size used until the first resize event arrives.
        /// </summary>
        private int m_width = 250;
        private int m_height = 100;
        private IUIDataStore m_dataStore;
        private bool m_isVertical;
        private ColorCoordinator m_colorCoordinator;

        public StatusIndicatorSynchroniser()
        {
            EventRouter.SubscribeTo<TaskProcessedEvent>(HandleTaskProcessedEvent, EventSubscriptionThread.BackgroundThread, null, 750);
            EventRouter.SubscribeTo<TaskAbortedEvent>(HandleTaskAbortedEvent, EventSubscriptionThread.BackgroundThread, null, 750);
            EventRouter.SubscribeTo<TaskQueuedEvent>(HandleTaskQueuedEvent, EventSubscriptionThread.BackgroundThread, null, 750);
            EventRouter.SubscribeTo<TasksUnqueuedEvent>(HandleTaskUnqueuedEvent, EventSubscriptionThread.BackgroundThread, null, 750);
            EventRouter.SubscribeTo<StatusIndicatorResizedEvent>(HandleStatusIndicatorResizedEvent, EventSubscriptionThread.BackgroundThread, null, 50);

            m_dataStore = ServiceLocator.Get<IUIDataStore>();

            m_colorCoordinator = ServiceLocator.Get<ColorCoordinator>();
        }

        private void HandleStatusIndicatorResizedEvent(StatusIndicatorResizedEvent newSizeEvent)
        {
            // A taller-than-wide window switches the graph to vertical; a square window stays
            // horizontal.
            m_isVertical = newSizeEvent.Width < newSizeEvent.Height;
            m_width = newSizeEvent.Width;
            m_height = newSizeEvent.Height;

            RefreshData();
        }

        protected override RoutedEvent CreateUpdateEvent()
        {
            var projection = ServiceLocator.Get<IStatusIndicatorProjection>();

            // A negative progress point means no projection was calculated, so only text is sent
            // with a null image, and a build failure takes precedence over the uncertain message.
            if (projection.ProgressPoint < 0)
            {
                if (projection.BuildFailure)
                    return new StatusIndicatorUpdatedEvent(null, "Clear", "Failures", Color.Red, string.Empty);
                else
                    return new StatusIndicatorUpdatedEvent(null, "~0", "Build time uncertain", Color.Blue, string.Empty);
            }

            var point = projection.ProjectionPoints[projection.ProgressPoint];

            // Counts tests that ran and failed, leaving out fixture-level and ignored tests; any
            // such failure turns the indicator red with the count as its headline.
            var failureCount = m_dataStore.AllTests.Count(t => t.HasRun && t.ExecutionOutput.IsFail && !t.TestName.IsFixtureTest && !t.IsIgnored);

            string chanceOfGreenBuild;
            string descriptiveChanceText;
            Color indicatorColour;

            if (failureCount > 0)
            {
                indicatorColour = Color.Red;
                chanceOfGreenBuild = failureCount.ToString();
                descriptiveChanceText = string.Format("{0} {1} need to be fixed", failureCount, failureCount == 1 ? "test" : "tests");
            }
            else
            {
                // The green chance as a whole percentage drives the red-to-green tint (0.8 gives
                // 80), and the result is then tinted by 50 toward the current foreground colour.
                indicatorColour = Color.FromArgb(Core.LightweightColor.Colors.Red.Tint(Core.LightweightColor.Colors.Green, (int)(point.ChanceOfGreenBuildPercentage * 100)).Tint(m_colorCoordinator.CurrentForegroundColor, 50).ToArgb());

                if (point.ProgressPercentage == 1m)
                {
                    chanceOfGreenBuild = "All";
                    descriptiveChanceText = "Everything currently known is up to date";
                }
                else
                {
                    // The headline is 100 minus the green chance, rounded up: a chance of 0.834
                    // gives 0.166, then 16.6, then "17%".
                    chanceOfGreenBuild = Math.Ceiling((1 - point.ChanceOfGreenBuildPercentage) * 100) + "%";
                    descriptiveChanceText = "Partial build in " + chanceOfGreenBuild;
                }
            }

            // Only reached with a non-negative progress point, which DrawBuildCompleted needs to
            // index ProjectionPoints.
            var image = CreateImageTimeline(projection, failureCount > 0);

            return new StatusIndicatorUpdatedEvent(image, chanceOfGreenBuild, descriptiveChanceText, indicatorColour, String.Format("Remaining build/test time: {0} (Total {1})", projection.TimeRemaining.FormatToStringInShortForm(), projection.TotalExecutionTime.FormatToStringInShortForm()));
        }

        private Image CreateImageTimeline(IStatusIndicatorProjection projection, bool isRed)
        {
            var image = new Bitmap(m_width, m_height);

            var graphics = Graphics.FromImage(image);

            DrawBackground(projection, graphics);
            DrawBuildCompleted(projection, graphics, isRed);

            return image;
        }


        private void DrawBuildCompleted(IStatusIndicatorProjection projection, Graphics graphics, bool isRed)
        {
            // A semi-transparent overlay, dark red when tests fail; its length along the long axis
            // is the progress share, so 0.4 of a 250 pixel width fills 100 pixels.
            var brush = new SolidBrush(Color.FromArgb(100, isRed ? Color.DarkRed : Color.Green));
            var progressPercentage = projection.ProjectionPoints[projection.ProgressPoint].ProgressPercentage;

            var highDimension = m_isVertical ? m_height : m_width;
            var widthHeight = (float)(progressPercentage * highDimension);

            if (m_isVertical)
                graphics.FillRectangle(brush, 0, 0, m_width, widthHeight);
            else
                graphics.FillRectangle(brush, 0, 0, widthHeight, m_height);
        }

        private void DrawBackground(IStatusIndicatorProjection projection, Graphics graphics)
        {
            // The fill contrasts with the current background colour, so the graph shows on both
            // dark and light backgrounds.
            var contrastingColour = ServiceLocator.Get<ColorCoordinator>().CurrentBackgroundColor.IsDark ? Color.White : Color.Black;
            var brush = new SolidBrush(Color.FromArgb(100, contrastingColour));

            var points = new System.Collections.Generic.List<Point>();

            // Horizontally, progress maps to x and green chance to y, so progress 0.5 and chance
            // 0.3 on a 250 by 100 bitmap give (125, 30); vertically the axes swap and chance is
            // mirrored across the width.
            foreach (var projectionPoint in projection.ProjectionPoints)
            {
                if (m_isVertical)
                    points.Add(new Point((int)((1 - projectionPoint.ChanceOfGreenBuildPercentage) * m_width), (int)(projectionPoint.ProgressPercentage * m_height)));
                else
                    points.Add(new Point((int)(projectionPoint.ProgressPercentage * m_width), (int)(projectionPoint.ChanceOfGreenBuildPercentage * m_height)));
            }

            // Adds a closing corner on the zero-progress edge so the polygon fills back to it.
            if (m_isVertical)
                points.Add(new Point(0, 0));
            else
                points.Add(new Point(0, m_height));

            graphics.FillPolygon(brush, points.ToArray());
        }

        /// <summary>
        /// Every queue change rebuilds the whole display through RefreshData.
        /// </summary>
        private void HandleTaskProcessedEvent(TaskProcessedEvent @event)
        {
            RefreshData();
        }

        private void HandleTaskAbortedEvent(TaskAbortedEvent @event)
        {
            RefreshData();
        }

        private void HandleTaskQueuedEvent(TaskQueuedEvent @event)
        {
            RefreshData();
        }

        private void HandleTaskUnqueuedEvent(TasksUnqueuedEvent @event)
        {
            RefreshData();
        }
    }
}
