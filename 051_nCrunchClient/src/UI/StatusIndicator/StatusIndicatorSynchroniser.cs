/*
 * Turns the status indicator projection and test results into a StatusIndicatorUpdatedEvent with
 * text, colour, tooltips and a drawn image. Queue, model-alignment, resize and colour events each
 * call RefreshData, and the queue and resize subscriptions are delayed. CreateUpdateEvent builds
 * the event from the projection service and from the size, orientation and colour fields that the
 * handlers keep current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Processing;
using nCrunch.Client.UI.DataAwareSynchronisation;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using System.Drawing;
using System.Drawing.Imaging;
using Color = System.Drawing.Color;
using nCrunch.Core;

namespace nCrunch.Client.UI.StatusIndicator
{
    public class StatusIndicatorSynchroniser : DataAwareWindowSynchroniser
    {
        private IModelDataStore _modelDataStore;
        private bool _isVerticalOrientation;
        private LightweightColor _foregroundColor;
        private LightweightColor _backgroundColor;
        /// <summary>
        /// Default bitmap size until the first resize event arrives.
        /// </summary>
        private int _width = 250;
        private int _height = 100;

        public StatusIndicatorSynchroniser(UIState uiState) : base(uiState)
        {
            EventRouter.SubscribeTo<TaskProcessedEvent>(e => RefreshData(), delayMilliseconds: 750);
            EventRouter.SubscribeTo<TaskAbortedEvent>(e => RefreshData(), delayMilliseconds: 750);
            EventRouter.SubscribeTo<TaskQueuedEvent>(e => RefreshData(), delayMilliseconds: 750);
            EventRouter.SubscribeTo<TasksRemovedFromQueueEvent>(e => RefreshData(), delayMilliseconds: 750);

            EventRouter.SubscribeTo<ClientModelAlignedEvent>(e => RefreshData());

            EventRouter.SubscribeTo<StatusIndicatorResizedEvent>(statusIndicatorResized, delayMilliseconds:300);
            EventRouter.SubscribeTo<UIColorsChangedEvent>(colorsChanged);

            _modelDataStore = ServiceLocator.Get<IModelDataStore>();

            // With no UI state, the colours keep their default values.
            if (uiState != null)
            {
                _foregroundColor = uiState.ForegroundColor;
                _backgroundColor = uiState.BackgroundColor;
            }
        }

        protected override bool RequiresClientModelAligned => true;

        private void colorsChanged(UIColorsChangedEvent e)
        {
            _foregroundColor = e.NewForegroundColor;
            _backgroundColor = e.NewBackgroundColor;
            RefreshData();
        }

        private void statusIndicatorResized(StatusIndicatorResizedEvent e)
        {
            // A bitmap taller than wide switches drawing to vertical; a square counts as
            // horizontal.
            _isVerticalOrientation = e.Width < e.Height;
            _width = e.Width;
            _height = e.Height;
            RefreshData();
        }

        protected override RoutedEvent CreateUpdateEvent()
        {
            var projection = ServiceLocator.Get<IStatusIndicatorProjection>();

            // A negative progress point means no usable projection, so the event has no image and
            // reports either a build failure in red or waiting for data in blue. This check also
            // guards the indexing below and in drawProgressOverlay.
            if (projection.ProgressPoint < 0)
            {
                return projection.BuildFailure
                    ? new StatusIndicatorUpdatedEvent(null, "Build", "Build failure", Color.Red, string.Empty)
                    : new StatusIndicatorUpdatedEvent(null, "N/A", "Waiting for data from engine", Color.Blue, string.Empty);
            }

            var progressPoint = projection.ProjectionPoints[projection.ProgressPoint];

            // Counts tests that have run and failed, leaving out fixture and ignored tests.
            var failureCount = _modelDataStore.AllTests.Count(t => t.HasRun && t.ExecutionOutput.IsFail && !t.TestName.IsFixtureTest && !t.IsIgnored);

            string indicatorText;
            string tooltipText;
            Color textColor;

            // Any failure replaces the risk display; for example, 1 gives "1 test is failing" and
            // 3 gives "3 tests are failing".
            if (failureCount > 0)
            {
                textColor = Color.Red;
                indicatorText = failureCount.ToString();
                tooltipText = $"{failureCount} test{(failureCount == 1 ? " is" : "s are")} failing (click to show)";
            }
            else
            {
                // Tints red toward green by the chance of green as a percentage (0.8 gives 80),
                // then tints the result with 50 toward the theme foreground.
                var tintedColour = LightweightColor.Colors.Red.Tint(LightweightColor.Colors.Green, (int)(progressPoint.ChanceOfGreenBuildPercentage * 100));
                tintedColour = tintedColour.Tint(_foregroundColor, 50);
                textColor = Color.FromArgb(tintedColour.ToArgb());

                // Only a progress of exactly 1 shows OK.
                if (progressPoint.ProgressPercentage == decimal.One)
                {
                    indicatorText = "OK";
                    tooltipText = "All monitored tests are passing";
                }
                else
                {
                    // Shows risk as the rounded-up complement of the chance; for example, 0.734
                    // gives 26.6, which is shown as 27%.
                    indicatorText = Math.Ceiling((decimal.One - progressPoint.ChanceOfGreenBuildPercentage) * 100) + "%";
                    tooltipText = "Risk level is " + indicatorText;
                }
            }

            // The overlay is drawn dark red when failures exist and green otherwise.
            var img = drawIndicatorImage(projection, failureCount > 0);
            var indicatorToolTip = $"{projection.TimeRemaining.FormatToStringInShortForm()} remaining out of {projection.TotalExecutionTime.FormatToStringInShortForm()}";
            return new StatusIndicatorUpdatedEvent(img, indicatorText, tooltipText, textColor, indicatorToolTip);
        }

        private Bitmap drawIndicatorImage(IStatusIndicatorProjection projection, bool failuresExist)
        {
            // Uses the last size received; width and height must be positive for the bitmap to be
            // created.
            var bmp = new Bitmap(_width, _height);
            var graphics = Graphics.FromImage(bmp);
            drawProjection(projection, graphics);
            drawProgressOverlay(projection, graphics, failuresExist);
            return bmp;
        }

        private void drawProgressOverlay(IStatusIndicatorProjection projection, Graphics graphics, bool failuresExist)
        {
            var brush = new SolidBrush(Color.FromArgb(100, failuresExist ? Color.DarkRed : Color.Green));
            // The bar length is progress times the axis length; for example, 0.4 of a 250-pixel
            // width is 100 pixels.
            var progressWidth = (float)(projection.ProjectionPoints[projection.ProgressPoint].ProgressPercentage * (_isVerticalOrientation ? _height : _width));

            if (_isVerticalOrientation)
                graphics.FillRectangle(brush, 0, 0, _width, progressWidth);
            else
                graphics.FillRectangle(brush, 0, 0, progressWidth, _height);
        }

        private void drawProjection(IStatusIndicatorProjection projection, Graphics graphics)
        {
            // White on a dark background and black on a light one, at alpha 100.
            var indicatorColor = _backgroundColor.IsDark ? Color.White : Color.Black;

            var brush = new SolidBrush(Color.FromArgb(100, indicatorColor));

            var points = new List<Point>();

            // Horizontal runs from bottom-left through the points to bottom-right, filling down to
            // the bottom edge. Vertical runs from top-left through the points to bottom-left,
            // filling toward the left edge.
            if (_isVerticalOrientation)
                points.Add(new Point(0, 0));
            else
                points.Add(new Point(0, _height));

            foreach (var progressPoint in projection.ProjectionPoints)
            {
                // Vertical maps progress down the height and the complement of chance across the
                // width; horizontal maps progress across the width and chance down the height.
                if (_isVerticalOrientation)
                    points.Add(new Point((int)((decimal.One - progressPoint.ChanceOfGreenBuildPercentage) * _width), (int)(progressPoint.ProgressPercentage * _height)));
                else
                    points.Add(new Point((int)(progressPoint.ProgressPercentage * _width), (int)(progressPoint.ChanceOfGreenBuildPercentage * _height)));
            }

            if (_isVerticalOrientation)
                points.Add(new Point(0, _height));
            else
                points.Add(new Point(_width, _height));

            graphics.FillPolygon(brush, points.ToArray());
        }
    }
}
