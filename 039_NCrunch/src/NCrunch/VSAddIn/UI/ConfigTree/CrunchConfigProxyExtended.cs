/*
 * Exposes the display settings for coverage markers and the corner spinner as properties for a
 * property grid. Each property is a thin wrapper that reads and writes one field of the inherited
 * _config object. Getters return the stored value, turning colours from their stored integer ARGB
 * form into Color. Setters write the value back and then publish an event through EventRouter:
 * CodeCoverageNeedsUpdatingEvent for marker settings and StatusIconNeedsRefreshEvent for spinner
 * colours. The class holds no state of its own; every value lives in _config.
 */
using System.ComponentModel;
using System.Drawing;
using nCrunch.VSAddIn.UI.PropertyGridAttributes;
using nCrunch.Core.Configuration;
using nCrunch.Common;
using nCrunch.Client.Model.ModelEvents;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    /// <summary>
    /// Adds these properties to those of CrunchConfigProxyReduced and depends on its _config field.
    /// That field must be assigned before any property here is read or written, or the access
    /// throws a NullReferenceException.
    /// </summary>
    public class CrunchConfigProxyExtended : CrunchConfigProxyReduced
    {
        /// <summary>
        /// The Category, Description and DisplayName attributes from System.ComponentModel set the
        /// group heading, help text and label that a PropertyGrid shows. All four marker properties
        /// share the "Coverage Markers" category, so they appear together.
        /// </summary>
        [Category("Coverage Markers")]
        [Description("Defines the shape used to show coverage information inline in the code editor window")]
        [DisplayName("Coverage marker style")]
        public AvailableCoverageMarkerStyle CoverageMarkerStyle
        {
            // The getter reads straight from the config each time, so the grid always shows what
            // is currently stored there, not a cached copy.
            get { return _config.CoverageMarkerStyle; }
            set 
            {
                // The config is written before the event goes out, so any handler that reads the
                // setting back during the refresh sees the new value. Swapping these two lines
                // would let a redraw use the old value.
                _config.CoverageMarkerStyle = value;
                // No equality check comes first, so every assignment publishes the event, even one
                // that stores the same value again.
                EventRouter.Publish(new CodeCoverageNeedsUpdatingEvent());
            }
        }

        [DisplayName("Marker performance display sensitivity")]
        [Description("Used to control how sensitive the coverage markers are to the performance of individual lines of code.  Setting this value lower will increase the visibility of lines with a lower execution time.  You can use this to tune the performance display to help you identify bottlenecks relative to 'normal' execution times within your solutions.")]
        [Category("Coverage Markers")]
        public int MarkerPerformanceDisplaySensitivity
        {
            get { return _config.MarkerPerformanceDisplaySensitivity; }
            set 
            {
                // The integer is handed to the config unchanged; this class applies no limits or
                // scaling to it.
                _config.MarkerPerformanceDisplaySensitivity = value;
                EventRouter.Publish(new CodeCoverageNeedsUpdatingEvent());
            }
        }

        [DisplayName("Marker performance aggregation type")]
        [Category("Coverage Markers")]
        [Description("Defines the aggregation function used when calculating the color saturation of the performance indicators inside the inline coverage markers.")]
        public PerformanceAggregationType MarkerPerformanceAggregationType
        {
            get { return _config.MarkerPerformanceAggregationType; }
            set 
            {
                // Changing the aggregation only stores the enum value and asks for a coverage
                // redraw. No calculation happens in this class.
                _config.MarkerPerformanceAggregationType = value;
                EventRouter.Publish(new CodeCoverageNeedsUpdatingEvent());
            }
        }

        [Description("Defines a secondary color used to augment inline coverage markers in order to indicate lines of code that execute slower relative to other lines.")]
        [DisplayName("Marker colour for lines with a slower execution time")]
        [Category("Coverage Markers")]
        public Color MarkerColorPoorPerformance
        {
            // Colours are stored as 32-bit ARGB integers. For example, opaque red is 0xFFFF0000,
            // held as -65536, and Color.FromArgb(-65536) gives A=255, R=255, G=0, B=0. The result
            // is not a named colour, so comparing it with Color.Red using == returns false, even
            // though the channels match.
            get { return Color.FromArgb(_config.MarkerColorPoorPerformance); }
            set 
            { 
                // ToArgb packs the alpha channel together with RGB, so a semi-transparent choice
                // survives the trip through the integer field.
                _config.MarkerColorPoorPerformance = value.ToArgb();
                EventRouter.Publish(new CodeCoverageNeedsUpdatingEvent());
            }
        }

        /// <summary>
        /// Spinner colour setters publish StatusIconNeedsRefreshEvent instead of the coverage
        /// event. A new spinner colour property should follow the same pattern, storing with ToArgb
        /// and publishing this event; otherwise no icon refresh is requested after an edit.
        /// </summary>
        [Category("Spinner Colours")]
        [Description("Defines the color used for the inner circle of the corner spinner.")]
        [DisplayName("Inner circle colour")]
        public Color SpinnerInnerCircleColor
        {
            get { return Color.FromArgb(_config.SpinnerInnerCircleColor); }
            set
            {
                _config.SpinnerInnerCircleColor = value.ToArgb();
                EventRouter.Publish(new StatusIconNeedsRefreshEvent());
            }
        }

        /// <summary>
        /// The build-failure and test-failure outer colours are separate config fields, so each can
        /// be set without affecting the other.
        /// </summary>
        [Category("Spinner Colours")]
        [Description("Defines the color used for the outer circle of the corner spinner when a build failure exists.")]
        [DisplayName("Outer circle colour on build failure")]
        public Color SpinnerBuildFailureCircleColor
        {
            get { return Color.FromArgb(_config.SpinnerBuildFailureCircleColor); }
            set
            {
                _config.SpinnerBuildFailureCircleColor = value.ToArgb();
                EventRouter.Publish(new StatusIconNeedsRefreshEvent());
            }
        }

        [Category("Spinner Colours")]
        [DisplayName("Outer circle colour on test failure")]
        [Description("Defines the color used for the outer circle of the corner spinner when a test failure exists.")]
        public Color SpinnerTestFailureCircleColor
        {
            get { return Color.FromArgb(_config.SpinnerTestFailureCircleColor); }
            set
            {
                _config.SpinnerTestFailureCircleColor = value.ToArgb();
                EventRouter.Publish(new StatusIconNeedsRefreshEvent());
            }
        }

        /// <summary>
        /// Setting this colour only stores it and requests an icon refresh; when the initialising
        /// colour is shown is decided outside this class.
        /// </summary>
        [Description("Defines the color used for the outer circle of the corner spinner while NCrunch is initialising.")]
        [DisplayName("Outer circle colour while initialising")]
        [Category("Spinner Colours")]
        public Color SpinnerInitialisingCircleColor
        {
            get { return Color.FromArgb(_config.SpinnerInitialisingCircleColor); }
            set
            {
                _config.SpinnerInitialisingCircleColor = value.ToArgb();
                EventRouter.Publish(new StatusIconNeedsRefreshEvent());
            }
        }

        /// <summary>
        /// Like every spinner setter, this converts with ToArgb and then publishes, in that order,
        /// so a refresh reads the updated integer.
        /// </summary>
        [Description("Defines the color used for the outer circle of the corner spinner when no failures exist.")]
        [DisplayName("Outer circle colour when no failures exist")]
        [Category("Spinner Colours")]
        public Color SpinnerNormalCircleColor
        {
            get { return Color.FromArgb(_config.SpinnerNormalCircleColor); }
            set
            {
                _config.SpinnerNormalCircleColor = value.ToArgb();
                EventRouter.Publish(new StatusIconNeedsRefreshEvent());
            }
        }

        /// <summary>
        /// This is the default text colour; the state-specific text colours below each have their
        /// own config field and are not derived from it.
        /// </summary>
        [Category("Spinner Colours")]
        [DisplayName("Text colour")]
        [Description("Defines the default colour used for the text inside the corner spinner.")]
        public Color SpinnerNormalTextColor
        {
            get { return Color.FromArgb(_config.SpinnerNormalTextColor); }
            set
            {
                _config.SpinnerNormalTextColor = value.ToArgb();
                EventRouter.Publish(new StatusIconNeedsRefreshEvent());
            }
        }

        [Description("Defines the color used for text inside the corner spinner when failing tests exist.")]
        [DisplayName("Text colour when tests are failing")]
        [Category("Spinner Colours")]
        public Color SpinnerFailingTestsTextColor
        {
            get { return Color.FromArgb(_config.SpinnerFailingTestsTextColor); }
            set
            {
                _config.SpinnerFailingTestsTextColor = value.ToArgb();
                EventRouter.Publish(new StatusIconNeedsRefreshEvent());
            }
        }

        /// <summary>
        /// The "recently failed" build colour is stored separately from
        /// SpinnerFailingBuildTextColor, so the two build states can be shown in different colours.
        /// </summary>
        [DisplayName("Text colour when a build has recently failed")]
        [Category("Spinner Colours")]
        [Description("Defines the color used for text inside the corner spinner when a build has recently failed.")]
        public Color SpinnerRecentlyFailingBuildTextColor
        {
            get { return Color.FromArgb(_config.SpinnerRecentlyFailingBuildTextColor); }
            set
            {
                _config.SpinnerRecentlyFailingBuildTextColor = value.ToArgb();
                EventRouter.Publish(new StatusIconNeedsRefreshEvent());
            }
        }

        [Description("Defines the color used for text inside the corner spinner when a build has failed.")]
        [Category("Spinner Colours")]
        [DisplayName("Text colour when a build has failed")]
        public Color SpinnerFailingBuildTextColor
        {
            get { return Color.FromArgb(_config.SpinnerFailingBuildTextColor); }
            set
            {
                _config.SpinnerFailingBuildTextColor = value.ToArgb();
                EventRouter.Publish(new StatusIconNeedsRefreshEvent());
            }
        }

        /// <summary>
        /// This mirrors the build pair above: the "recently failed" tests colour and
        /// SpinnerFailingTestsTextColor are independent fields.
        /// </summary>
        [Description("Defines the color used for text inside the corner spinner when tests have recently failed.")]
        [DisplayName("Text colour when tests have recently failed")]
        [Category("Spinner Colours")]
        public Color SpinnerRecentlyFailingTestsTextColor
        {
            get { return Color.FromArgb(_config.SpinnerRecentlyFailingTestsTextColor); }
            set
            {
                _config.SpinnerRecentlyFailingTestsTextColor = value.ToArgb();
                EventRouter.Publish(new StatusIconNeedsRefreshEvent());
            }
        }

        [DisplayName("Text colour when tests are queued")]
        [Description("Defines the color used for text inside the corner spinner when tests are queued for execution.")]
        [Category("Spinner Colours")]
        public Color SpinnerTestsQueuedTextColor
        {
            get { return Color.FromArgb(_config.SpinnerTestsQueuedTextColor); }
            set
            {
                _config.SpinnerTestsQueuedTextColor = value.ToArgb();
                EventRouter.Publish(new StatusIconNeedsRefreshEvent());
            }
        }

        /// <summary>
        /// The three orbiter colours (build, analysis and test tasks) follow the same read and
        /// write path as the other spinner colours and differ only in the config field they use.
        /// </summary>
        [DisplayName("Orbiter colour for build tasks")]
        [Description("Defines the color used for any orbiter representing a build task on the corner spinner.")]
        [Category("Spinner Colours")]
        public Color SpinnerBuildTaskSpinnerColor
        {
            get { return Color.FromArgb(_config.SpinnerBuildTaskSpinnerColor); }
            set
            {
                _config.SpinnerBuildTaskSpinnerColor = value.ToArgb();
                EventRouter.Publish(new StatusIconNeedsRefreshEvent());
            }
        }

        [Description("Defines the color used for any orbiter representing an analysis task on the corner spinner.")]
        [Category("Spinner Colours")]
        [DisplayName("Orbiter colour for analysis tasks")]
        public Color SpinnerAnalysisTaskSpinnerColor
        {
            get { return Color.FromArgb(_config.SpinnerAnalysisTaskSpinnerColor); }
            set
            {
                _config.SpinnerAnalysisTaskSpinnerColor = value.ToArgb();
                EventRouter.Publish(new StatusIconNeedsRefreshEvent());
            }
        }

        [Description("Defines the color used for any orbiter representing an test task on the corner spinner.")]
        [DisplayName("Orbiter colour for test tasks")]
        [Category("Spinner Colours")]
        public Color SpinnerTestTaskSpinnerColor
        {
            get { return Color.FromArgb(_config.SpinnerTestTaskSpinnerColor); }
            set
            {
                _config.SpinnerTestTaskSpinnerColor = value.ToArgb();
                // As with every property here, publishing is the last step of the setter, so the
                // event is raised only after the store has completed without throwing.
                EventRouter.Publish(new StatusIconNeedsRefreshEvent());
            }
        }
    }
}
