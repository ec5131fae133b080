/*
 * Exposes the corner spinner colours and the inline coverage-marker settings as editable
 * properties, with System.ComponentModel attributes supplying the display name, help text and
 * group that a property-grid style editor shows. Each property reads and writes the inherited
 * _config object. Colours are kept there as packed ARGB integers and are converted to and from
 * Color on every access, while the enum and integer settings pass through unchanged. Every setter
 * stores the new value first and then publishes an event through EventRouter:
 * StatusIconNeedsRefreshEvent for spinner colours and CodeCoverageNeedsUpdatingEvent for coverage
 * markers. That order lets any listener that reads the configuration when the event arrives see
 * the new value.
 */
using System.ComponentModel;
using System.Drawing;
using nCrunch.Client;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    /// <summary>
    /// Holds no state of its own; every getter and setter goes straight to _config, so a value read
    /// here is always the one currently stored there.
    /// </summary>
    public class ClientConfigProxyExtended : ClientConfigProxyReduced
    {
        /// <summary>
        /// Category places the property in the "Spinner Colours" group; DisplayName and Description
        /// replace the raw property name and supply the help text shown for it.
        /// </summary>
        [DisplayName( "Inner circle colour" )]
        [Description( "Defines the color used for the inner circle of the corner spinner." )]
        [Category( "Spinner Colours" )]
        public Color SpinnerInnerCircleColor
        {
            // The stored int is unpacked as alpha, red, green, blue, so 0xFF008000 (the int
            // -16744448) reads back as opaque green with R=0, G=128, B=0.
            get { return Color.FromArgb( _config.SpinnerInnerCircleColor ); }
            set
            {
                // ToArgb packs all four channels, alpha included, into one int; a named colour
                // such as Color.Red comes back from the getter as an unnamed Color with the same
                // ARGB value.
                _config.SpinnerInnerCircleColor = value.ToArgb();
                // The event carries no data, so it must follow the write for a refresh to pick up
                // the new colour; there is no equality check, so assigning the current colour
                // still triggers a refresh.
                EventRouter.Publish( new StatusIconNeedsRefreshEvent() );
            }
        }

        [DisplayName( "Outer circle colour on build failure" )]
        [Description( "Defines the color used for the outer circle of the corner spinner when a build failure exists." )]
        [Category( "Spinner Colours" )]
        public Color SpinnerBuildFailureCircleColor
        {
            get { return Color.FromArgb( _config.SpinnerBuildFailureCircleColor ); }
            set
            {
                // Same write-then-publish order as the inner circle colour; alpha is kept, so a
                // translucent colour picked here is read back with the same transparency.
                _config.SpinnerBuildFailureCircleColor = value.ToArgb();
                EventRouter.Publish( new StatusIconNeedsRefreshEvent() );
            }
        }

        [DisplayName( "Outer circle colour on test failure" )]
        [Description( "Defines the color used for the outer circle of the corner spinner when a test failure exists." )]
        [Category( "Spinner Colours" )]
        public Color SpinnerTestFailureCircleColor
        {
            // Conversion happens on each read, so every call returns a fresh Color built from
            // whatever _config holds at that moment.
            get { return Color.FromArgb( _config.SpinnerTestFailureCircleColor ); }
            set
            {
                _config.SpinnerTestFailureCircleColor = value.ToArgb();
                EventRouter.Publish( new StatusIconNeedsRefreshEvent() );
            }
        }

        [DisplayName( "Outer circle colour while initialising" )]
        [Description( "Defines the color used for the outer circle of the corner spinner while NCrunch is initialising." )]
        [Category( "Spinner Colours" )]
        public Color SpinnerInitialisingCircleColor
        {
            get { return Color.FromArgb( _config.SpinnerInitialisingCircleColor ); }
            set
            {
                _config.SpinnerInitialisingCircleColor = value.ToArgb();
                // Every spinner colour setter publishes the same StatusIconNeedsRefreshEvent, so
                // listeners cannot tell from the event alone which colour changed.
                EventRouter.Publish( new StatusIconNeedsRefreshEvent() );
            }
        }

        [DisplayName( "Outer circle colour when no failures exist" )]
        [Description( "Defines the color used for the outer circle of the corner spinner when no failures exist." )]
        [Category( "Spinner Colours" )]
        public Color SpinnerNormalCircleColor
        {
            get { return Color.FromArgb( _config.SpinnerNormalCircleColor ); }
            set
            {
                _config.SpinnerNormalCircleColor = value.ToArgb();
                EventRouter.Publish( new StatusIconNeedsRefreshEvent() );
            }
        }

        [DisplayName( "Text colour" )]
        [Description( "Defines the default colour used for the text inside the corner spinner." )]
        [Category( "Spinner Colours" )]
        public Color SpinnerNormalTextColor
        {
            get { return Color.FromArgb( _config.SpinnerNormalTextColor ); }
            set
            {
                _config.SpinnerNormalTextColor = value.ToArgb();
                // Like the other setters, this one neither validates nor clamps the value; any
                // Color, including fully transparent ones, is stored as given.
                EventRouter.Publish( new StatusIconNeedsRefreshEvent() );
            }
        }

        [DisplayName( "Text colour when tests are failing" )]
        [Description( "Defines the color used for text inside the corner spinner when failing tests exist." )]
        [Category( "Spinner Colours" )]
        public Color SpinnerFailingTestsTextColor
        {
            get { return Color.FromArgb( _config.SpinnerFailingTestsTextColor ); }
            set
            {
                _config.SpinnerFailingTestsTextColor = value.ToArgb();
                // Publishing after the write keeps the failing-tests text colour in step with the
                // icon shown.
                EventRouter.Publish( new StatusIconNeedsRefreshEvent() );
            }
        }

        [DisplayName( "Text colour when a build has recently failed" )]
        [Description( "Defines the color used for text inside the corner spinner when a build has recently failed." )]
        [Category( "Spinner Colours" )]
        public Color SpinnerRecentlyFailingBuildTextColor
        {
            get { return Color.FromArgb( _config.SpinnerRecentlyFailingBuildTextColor ); }
            set
            {
                _config.SpinnerRecentlyFailingBuildTextColor = value.ToArgb();
                EventRouter.Publish( new StatusIconNeedsRefreshEvent() );
            }
        }

        [DisplayName( "Text colour when a build has failed" )]
        [Description( "Defines the color used for text inside the corner spinner when a build has failed." )]
        [Category( "Spinner Colours" )]
        public Color SpinnerFailingBuildTextColor
        {
            get { return Color.FromArgb( _config.SpinnerFailingBuildTextColor ); }
            set
            {
                _config.SpinnerFailingBuildTextColor = value.ToArgb();
                // The build-failure text colour follows the same write-then-publish order as the
                // other spinner text colours.
                EventRouter.Publish( new StatusIconNeedsRefreshEvent() );
            }
        }

        [DisplayName( "Text colour when tests have recently failed" )]
        [Description( "Defines the color used for text inside the corner spinner when tests have recently failed." )]
        [Category( "Spinner Colours" )]
        public Color SpinnerRecentlyFailingTestsTextColor
        {
            get { return Color.FromArgb( _config.SpinnerRecentlyFailingTestsTextColor ); }
            set
            {
                _config.SpinnerRecentlyFailingTestsTextColor = value.ToArgb();
                EventRouter.Publish( new StatusIconNeedsRefreshEvent() );
            }
        }

        [DisplayName( "Text colour when tests are queued" )]
        [Description( "Defines the color used for text inside the corner spinner when tests are queued for execution." )]
        [Category( "Spinner Colours" )]
        public Color SpinnerTestsQueuedTextColor
        {
            get { return Color.FromArgb( _config.SpinnerTestsQueuedTextColor ); }
            set
            {
                _config.SpinnerTestsQueuedTextColor = value.ToArgb();
                // A second assignment of the same queued-tests colour publishes a second refresh
                // event.
                EventRouter.Publish( new StatusIconNeedsRefreshEvent() );
            }
        }

        [DisplayName( "Orbiter colour for build tasks" )]
        [Description( "Defines the color used for any orbiter representing a build task on the corner spinner." )]
        [Category( "Spinner Colours" )]
        public Color SpinnerBuildTaskSpinnerColor
        {
            get { return Color.FromArgb( _config.SpinnerBuildTaskSpinnerColor ); }
            set
            {
                _config.SpinnerBuildTaskSpinnerColor = value.ToArgb();
                EventRouter.Publish( new StatusIconNeedsRefreshEvent() );
            }
        }

        [DisplayName( "Orbiter colour for analysis tasks" )]
        [Description( "Defines the color used for any orbiter representing an analysis task on the corner spinner." )]
        [Category( "Spinner Colours" )]
        public Color SpinnerAnalysisTaskSpinnerColor
        {
            get { return Color.FromArgb( _config.SpinnerAnalysisTaskSpinnerColor ); }
            set
            {
                _config.SpinnerAnalysisTaskSpinnerColor = value.ToArgb();
                // The orbiter colours are stored through the same ARGB conversion as the circle
                // and text colours, so a set followed by a get returns the same channel values.
                EventRouter.Publish( new StatusIconNeedsRefreshEvent() );
            }
        }

        [DisplayName( "Orbiter colour for test tasks" )]
        [Description( "Defines the color used for any orbiter representing an test task on the corner spinner." )]
        [Category( "Spinner Colours" )]
        public Color SpinnerTestTaskSpinnerColor
        {
            get { return Color.FromArgb( _config.SpinnerTestTaskSpinnerColor ); }
            set
            {
                _config.SpinnerTestTaskSpinnerColor = value.ToArgb();
                EventRouter.Publish( new StatusIconNeedsRefreshEvent() );
            }
        }

        /// <summary>
        /// This opens the "Coverage Markers" group; setters from here on publish
        /// CodeCoverageNeedsUpdatingEvent instead of the status-icon event, because they affect the
        /// editor markers rather than the spinner.
        /// </summary>
        [Category( "Coverage Markers" )]
        [DisplayName( "Coverage marker style" )]
        [Description( "Defines the shape used to show coverage information inline in the code editor window" )]
        public Core.Configuration.AvailableCoverageMarkerStyle CoverageMarkerStyle
        {
            // An enum value needs no conversion, so it is returned exactly as stored.
            get { return _config.CoverageMarkerStyle; }
            set
            {
                _config.CoverageMarkerStyle = value;
                // Marker changes publish the coverage event so that existing markers can be
                // redrawn with the new style.
                EventRouter.Publish( new CodeCoverageNeedsUpdatingEvent() );
            }
        }

        [Category( "Coverage Markers" )]
        [DisplayName( "Marker performance display sensitivity" )]
        [Description( "Used to control how sensitive the coverage markers are to the performance of individual lines of code.  Setting this " +
                      "value lower will increase the visibility of lines with a lower execution time.  You can use this to tune the performance display " +
                      "to help you identify bottlenecks relative to 'normal' execution times within your solutions." )]
        public int MarkerPerformanceDisplaySensitivity
        {
            // The raw integer is exposed as is; this proxy applies no range, so zero, negative and
            // very large values all reach _config unchanged.
            get { return _config.MarkerPerformanceDisplaySensitivity; }
            set
            {
                // No clamping happens here, so any limit on sensitivity has to come from the code
                // that reads _config.
                _config.MarkerPerformanceDisplaySensitivity = value;
                EventRouter.Publish( new CodeCoverageNeedsUpdatingEvent() );
            }
        }

        [Category( "Coverage Markers" )]
        [DisplayName( "Marker performance aggregation type" )]
        [Description( "Defines the aggregation function used when calculating the color saturation of the performance indicators inside the inline coverage markers." )]
        public PerformanceAggregationType MarkerPerformanceAggregationType
        {
            get { return _config.MarkerPerformanceAggregationType; }
            set
            {
                // The aggregation type is stored before the coverage event is published, so a
                // recalculation triggered by it can see the new function.
                _config.MarkerPerformanceAggregationType = value;
                EventRouter.Publish( new CodeCoverageNeedsUpdatingEvent() );
            }
        }

        [Category( "Coverage Markers" )]
        [DisplayName( "Marker colour for lines with a slower execution time" )]
        [Description( "Defines a secondary color used to augment inline coverage markers in order to indicate lines of code that execute slower relative to other lines." )]
        public Color MarkerColorPoorPerformance
        {
            // Although it is a colour, this setting sits in the coverage group; it uses the same
            // ARGB round trip as the spinner colours.
            get { return Color.FromArgb( _config.MarkerColorPoorPerformance ); }
            set
            {
                _config.MarkerColorPoorPerformance = value.ToArgb();
                // Publishes the coverage event rather than the status-icon event, since this
                // colour is shown in the inline markers and not in the spinner.
                EventRouter.Publish( new CodeCoverageNeedsUpdatingEvent() );
            }
        }
    }
}
