/*
 * Exposes more client configuration settings as properties that a property grid can show, group
 * and edit, on top of those inherited from ClientConfigProxyVS2008. Each getter reads the shared
 * _config object directly, so the editor always shows the stored value and no copy is kept here.
 * Each setter writes _config first and then publishes an event through EventRouter: coverage
 * marker settings publish CodeCoverageNeedsUpdatingEvent and spinner settings publish
 * StatusIconNeedsRefreshEvent. Colours are stored in the configuration as packed ARGB integers and
 * are converted to and from System.Drawing.Color at this boundary.
 */
using System.ComponentModel;
using System.Drawing;
using nCrunch.Client;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.UI.StatusIcon;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Configuration;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    /// <summary>
    /// Adds no state of its own; every property works through the inherited _config, so this object
    /// only changes settings once that object is in place.
    /// </summary>
    public class ClientConfigProxyVS2010 : ClientConfigProxyVS2008
    {
        /// <summary>
        /// DisplayName, Description and Category from System.ComponentModel set the label, help
        /// text and group heading a PropertyGrid shows, and the grid lists properties under these
        /// categories rather than in the order they are declared.
        /// </summary>
        [DisplayName("Coverage marker style")]
        [Description("Defines the shape used to show coverage information inline in the code editor window")]
        [Category("Coverage Markers")]
        public AvailableCoverageMarkerStyle CoverageMarkerStyle
        {
            get { return _config.CoverageMarkerStyle; }
            // The value is stored before the event is published, so any handler that reads the
            // configuration back when it redraws coverage sees the new style. Nothing compares old
            // and new values, so setting the same value again still publishes the event.
            set { _config.CoverageMarkerStyle = value; EventRouter.Publish(new CodeCoverageNeedsUpdatingEvent()); }
        }

        [Category( "Coverage Markers")]
        [Description("Used to control how sensitive the coverage markers are to the performance of individual lines of code.  Setting this value lower will increase the visibility of lines with a lower execution time.  You can use this to tune the performance display to help you identify bottlenecks relative to 'normal' execution times within your solutions.")]
        [DisplayName("Marker performance display sensitivity")]
        public int MarkerPerformanceDisplaySensitivity
        {
            get { return _config.MarkerPerformanceDisplaySensitivity; }
            // No range is checked here; any int, including zero or a negative number, goes
            // straight to the configuration, and the coverage markers are redrawn straight away.
            set { _config.MarkerPerformanceDisplaySensitivity = value; EventRouter.Publish(new CodeCoverageNeedsUpdatingEvent()); }
        }

        [Category("Coverage Markers")]
        [Description("Defines the aggregation function used when calculating the color saturation of the performance indicators inside the inline coverage markers.")]
        [DisplayName("Marker performance aggregation type")]
        public PerformanceAggregationType MarkerPerformanceAggregationType
        {
            get { return _config.MarkerPerformanceAggregationType; }
            // Same write-then-publish order as the other coverage settings, so a new aggregation
            // function is applied when the markers are next redrawn.
            set { _config.MarkerPerformanceAggregationType = value; EventRouter.Publish(new CodeCoverageNeedsUpdatingEvent()); }
        }

        [Description("Defines a secondary color used to augment inline coverage markers in order to indicate lines of code that execute slower relative to other lines.")]
        [Category("Coverage Markers")]
        [DisplayName("Marker colour for lines with a slower execution time")]
        public Color MarkerColorPoorPerformance
        {
            // Color.FromArgb(int) unpacks alpha, red, green and blue from the stored integer. The
            // result has no colour name, so a value first set as Color.Red reads back as an
            // unnamed colour that has the same ARGB components but does not compare equal to
            // Color.Red.
            get { return Color.FromArgb(_config.MarkerColorPoorPerformance); }
            // ToArgb packs alpha as well as RGB, so transparency is kept. For example, opaque
            // green (255, 0, 128, 0) is stored as 0xFF008000, which is -16744448 as a signed int.
            set { _config.MarkerColorPoorPerformance = value.ToArgb(); EventRouter.Publish(new CodeCoverageNeedsUpdatingEvent()); }
        }

        [Description("Defines the color used for the inner circle of the corner spinner.")]
        [DisplayName("Inner circle colour")]
        [Category("Spinner Colours")]
        public Color SpinnerInnerCircleColor
        {
            get { return Color.FromArgb(_config.SpinnerInnerCircleColor); }
            // Spinner settings publish StatusIconNeedsRefreshEvent instead of the coverage event,
            // so changing a spinner colour redraws only the status icon and leaves the editor's
            // coverage markers alone.
            set { _config.SpinnerInnerCircleColor = value.ToArgb(); EventRouter.Publish(new StatusIconNeedsRefreshEvent()); }
        }

        [Description("Defines the color used for the outer circle of the corner spinner when a build failure exists.")]
        [Category("Spinner Colours")]
        [DisplayName("Outer circle colour on build failure")]
        public Color SpinnerBuildFailureCircleColor
        {
            get { return Color.FromArgb(_config.SpinnerBuildFailureCircleColor); }
            // The same ARGB round trip and write-then-publish order as the other colour properties
            // apply here.
            set { _config.SpinnerBuildFailureCircleColor = value.ToArgb(); EventRouter.Publish(new StatusIconNeedsRefreshEvent()); }
        }

        [Description("Defines the color used for the outer circle of the corner spinner when a test failure exists.")]
        [Category("Spinner Colours")]
        [DisplayName("Outer circle colour on test failure")]
        public Color SpinnerTestFailureCircleColor
        {
            get { return Color.FromArgb(_config.SpinnerTestFailureCircleColor); }
            set { _config.SpinnerTestFailureCircleColor = value.ToArgb(); EventRouter.Publish(new StatusIconNeedsRefreshEvent()); }
        }

        [Description("Defines the color used for the outer circle of the corner spinner while NCrunch is initialising.")]
        [Category("Spinner Colours")]
        [DisplayName("Outer circle colour while initialising")]
        public Color SpinnerInitialisingCircleColor
        {
            get { return Color.FromArgb(_config.SpinnerInitialisingCircleColor); }
            // Because the event follows the write, the next redraw of the spinner picks up this
            // colour while it is in the initialising state.
            set { _config.SpinnerInitialisingCircleColor = value.ToArgb(); EventRouter.Publish(new StatusIconNeedsRefreshEvent()); }
        }

        [DisplayName("Outer circle colour when no failures exist")]
        [Description("Defines the color used for the outer circle of the corner spinner when no failures exist.")]
        [Category("Spinner Colours")]
        public Color SpinnerNormalCircleColor
        {
            get { return Color.FromArgb(_config.SpinnerNormalCircleColor); }
            set { _config.SpinnerNormalCircleColor = value.ToArgb(); EventRouter.Publish(new StatusIconNeedsRefreshEvent()); }
        }

        [Description("Defines the default colour used for the text inside the corner spinner.")]
        [DisplayName("Text colour")]
        [Category("Spinner Colours")]
        public Color SpinnerNormalTextColor
        {
            get { return Color.FromArgb(_config.SpinnerNormalTextColor); }
            // The text colours below all follow this pattern: the packed colour is stored, then
            // one status icon refresh is published for each assignment.
            set { _config.SpinnerNormalTextColor = value.ToArgb(); EventRouter.Publish(new StatusIconNeedsRefreshEvent()); }
        }

        [DisplayName("Text colour when tests are failing")]
        [Description("Defines the color used for text inside the corner spinner when failing tests exist.")]
        [Category("Spinner Colours")]
        public Color SpinnerFailingTestsTextColor
        {
            get { return Color.FromArgb(_config.SpinnerFailingTestsTextColor); }
            set { _config.SpinnerFailingTestsTextColor = value.ToArgb(); EventRouter.Publish(new StatusIconNeedsRefreshEvent()); }
        }

        [Category("Spinner Colours")]
        [DisplayName("Text colour when a build has recently failed")]
        [Description("Defines the color used for text inside the corner spinner when a build has recently failed.")]
        public Color SpinnerRecentlyFailingBuildTextColor
        {
            get { return Color.FromArgb(_config.SpinnerRecentlyFailingBuildTextColor ); }
            // A stray space before the closing parenthesis has no effect; the getter unpacks the
            // stored integer like the other colour properties.
            set { _config.SpinnerRecentlyFailingBuildTextColor = value.ToArgb(); EventRouter.Publish(new StatusIconNeedsRefreshEvent()); }
        }

        [Description("Defines the color used for text inside the corner spinner when a build has failed.")]
        [DisplayName("Text colour when a build has failed")]
        [Category("Spinner Colours")]
        public Color SpinnerFailingBuildTextColor
        {
            get { return Color.FromArgb(_config.SpinnerFailingBuildTextColor); }
            set { _config.SpinnerFailingBuildTextColor = value.ToArgb(); EventRouter.Publish(new StatusIconNeedsRefreshEvent()); }
        }

        [Category("Spinner Colours")]
        [DisplayName("Text colour when tests have recently failed")]
        [Description("Defines the color used for text inside the corner spinner when tests have recently failed.")]
        public Color SpinnerRecentlyFailingTestsTextColor
        {
            get { return Color.FromArgb(_config.SpinnerRecentlyFailingTestsTextColor); }
            set { _config.SpinnerRecentlyFailingTestsTextColor = value.ToArgb(); EventRouter.Publish(new StatusIconNeedsRefreshEvent()); }
        }

        [Category("Spinner Colours")]
        [DisplayName("Text colour when tests are queued")]
        [Description("Defines the color used for text inside the corner spinner when tests are queued for execution.")]
        public Color SpinnerTestsQueuedTextColor
        {
            get { return Color.FromArgb(_config.SpinnerTestsQueuedTextColor); }
            // Setting several spinner colours one after another publishes one refresh event per
            // assignment, because nothing here batches them.
            set { _config.SpinnerTestsQueuedTextColor = value.ToArgb(); EventRouter.Publish(new StatusIconNeedsRefreshEvent()); }
        }


        [Category("Spinner Colours")]
        [DisplayName("Orbiter colour for build tasks")]
        [Description("Defines the color used for any orbiter representing a build task on the corner spinner.")]
        public Color SpinnerBuildTaskSpinnerColor
        {
            get { return Color.FromArgb(_config.SpinnerBuildTaskSpinnerColor); }
            // The orbiter colours share the Spinner Colours category with the circle and text
            // colours, so the grid shows them in the same group.
            set { _config.SpinnerBuildTaskSpinnerColor = value.ToArgb(); EventRouter.Publish(new StatusIconNeedsRefreshEvent()); }
        }

        [DisplayName("Orbiter colour for analysis tasks")]
        [Description("Defines the color used for any orbiter representing an analysis task on the corner spinner.")]
        [Category("Spinner Colours")]
        public Color SpinnerAnalysisTaskSpinnerColor
        {
            get { return Color.FromArgb(_config.SpinnerAnalysisTaskSpinnerColor); }
            set { _config.SpinnerAnalysisTaskSpinnerColor = value.ToArgb(); EventRouter.Publish(new StatusIconNeedsRefreshEvent()); }
        }

        [DisplayName("Orbiter colour for test tasks")]
        [Category("Spinner Colours")]
        [Description("Defines the color used for any orbiter representing an test task on the corner spinner.")]
        public Color SpinnerTestTaskSpinnerColor
        {
            // The last property matches the others: it converts the stored integer to a Color when
            // read, and stores the packed value and then publishes a status icon refresh when set.
            get { return Color.FromArgb(_config.SpinnerTestTaskSpinnerColor); }
            set { _config.SpinnerTestTaskSpinnerColor = value.ToArgb(); EventRouter.Publish(new StatusIconNeedsRefreshEvent()); }
        }
    }
}
