/*
 * A user control that shows the total, average and maximum test execution time for a line, each as
 * a two-segment bar plus a millisecond figure. In each bar the first segment is the time. The
 * second is whatever remains up to the marker performance sensitivity setting, clamped at zero, so
 * a time at or above that threshold fills the bar with the first colour. BindToColors gives the
 * labels the foreground colour and the remainder segments the background colour. ScaledWith and
 * ScaledHeight report the 189 by 66 design size times the UI scaling factor.
 */
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
    public class ExecutionTimesControl : UserControl
    {
        #region Non-public members

        /// <summary>
        /// Each array holds two sections: index 0 is the measured time and index 1 is the remainder
        /// up to the sensitivity threshold.
        /// </summary>
        private readonly PieSection[] _totalSections;
        private readonly PieSection[] _avgSections;
        private readonly PieSection[] _maxSections;
        private IUIScaling uiScaling;
        private IContainer components;
        private Label titleLabel;
        private Label averageValueLabel;
        private HorizontalPieGraph averageTimePie;
        private Label maxValueLabel;
        private HorizontalPieGraph maxTimePie;
        private Label totalValueLabel;
        private HorizontalPieGraph totalTimePie;
        private Label maxLabel;
        private Label averageLabel;
        private Label totalLabel;

        #endregion

        public ExecutionTimesControl()
        {
            InitializeComponent();

            // All three time segments share this colour; the White remainder colour is replaced by
            // the background in BindToColors.
            var clickedColor = new LightweightColor( 255, 224, 201, 0 );

            _totalSections = new[]
                {
                    new PieSection( 1, clickedColor ),
                    new PieSection( 1, LightweightColor.Colors.White )
                };

            _avgSections = new[]
                {
                    new PieSection( 1, clickedColor ),
                    new PieSection( 1, LightweightColor.Colors.White )
                };

            _maxSections = new[]
                {
                    new PieSection( 1, clickedColor ),
                    new PieSection( 1, LightweightColor.Colors.White )
                };

            totalTimePie.SetSections( _totalSections );
            averageTimePie.SetSections( _avgSections );
            maxTimePie.SetSections( _maxSections );
        }

        /// <summary>
        /// The scaling service is looked up on first use and cached.
        /// </summary>
        public IUIScaling UIScaling
        {
            get
            {
                if ( uiScaling == null )
                {
                    uiScaling = ServiceLocator.Get<IUIScaling>();
                }

                return uiScaling;
            }
        }

        /// <summary>
        /// The design width of 189 is multiplied by the scaling factor and truncated to int before
        /// being returned as double, so a factor of 1.5 gives 283 rather than 283.5.
        /// </summary>
        public double ScaledWith
        {
            get
            {
                var size = new Size( 189, 66 );
                return (int)( size.Width * UIScaling.GetScalingFactor( this ) );
            }
        }

        public double ScaledHeight
        {
            get
            {
                var size = new Size( 189, 66 );
                // With a factor of 1.5 the design height of 66 gives 99.
                return (int)( size.Height * UIScaling.GetScalingFactor( this ) );
            }
        }

        public void ApplyLineDetails( MarkerToolTipSpecification markerToolTipSpecification )
        {
            var markerFields = markerToolTipSpecification.MarkerFields;
            // The threshold is read again on every call, so a changed setting applies the next
            // time line details are shown.
            var currentPerformanceSensitivity = (int)ServiceLocator.Get<ClientSettings>().MarkerPerformanceDisplaySensitivity.Get();

            // Times are cast to int for the bar. Example: 120 ms against a threshold of 500 gives
            // segments 120 and 380, while 800 ms gives 800 and 0.
            _totalSections[ 0 ].Value = (int)markerFields.TotalExecutionTimeInMilliseconds;
            _totalSections[ 1 ].Value = diff( (int)markerFields.TotalExecutionTimeInMilliseconds, currentPerformanceSensitivity );
            totalTimePie.RefreshData();
            // The label uses a long cast, so it shows the whole-millisecond value formatted with
            // separators.
            totalValueLabel.Text = ((long)markerFields.TotalExecutionTimeInMilliseconds).FormatAsSeparatedString();

            _avgSections[ 0 ].Value = (int)markerFields.AverageExecutionTimeInMilliseconds;
            _avgSections[ 1 ].Value = diff( (int)markerFields.AverageExecutionTimeInMilliseconds, currentPerformanceSensitivity );
            averageTimePie.RefreshData();
            averageValueLabel.Text = ((long)markerFields.AverageExecutionTimeInMilliseconds).FormatAsSeparatedString();

            _maxSections[ 0 ].Value = (int)markerFields.MaxExecutionTimeInMilliseconds;
            _maxSections[ 1 ].Value = diff( (int)markerFields.MaxExecutionTimeInMilliseconds, currentPerformanceSensitivity );
            maxTimePie.RefreshData();
            maxValueLabel.Text = ((long)markerFields.MaxExecutionTimeInMilliseconds).FormatAsSeparatedString();
        }

        /// <summary>
        /// Clamps threshold minus time at zero so the remainder segment never goes negative.
        /// </summary>
        private int diff( int x, int y )
        {
            var result = y - x;

            if ( result < 0 )
            {
                return 0;
            }

            return result;
        }

        public void BindToColors()
        {
            var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();

            var foreColor = System.Drawing.Color.FromArgb( colorCoordinator.CurrentForegroundColor.ToArgb() );
            // Only labels that are direct children are recoloured, and that includes the title.
            foreach ( var label in Controls.OfType<Label>() )
            {
                label.ForeColor = foreColor;
            }

            // Setting the remainder to the background makes the part below the threshold blend
            // into the tooltip.
            _totalSections[ 1 ].Color = colorCoordinator.CurrentBackgroundColor;
            _maxSections[ 1 ].Color = colorCoordinator.CurrentBackgroundColor;
            _avgSections[ 1 ].Color = colorCoordinator.CurrentBackgroundColor;

            // The chained assignment gives all three bars the same border, the foreground tinted
            // with the background at 75.
            totalTimePie.BorderColor = maxTimePie.BorderColor = averageTimePie.BorderColor = System.Drawing.Color.FromArgb( colorCoordinator.CurrentForegroundColor.Tint( colorCoordinator.CurrentBackgroundColor, 75 ).ToArgb() );
        }

        protected override void Dispose( bool disposing )
        {
            if ( disposing && (components != null) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Designer

        /// <summary>
        /// Rows sit at y 16, 32 and 48 for total, max and average, with the bars at x 45 and the
        /// values at x 107; the 189 by 66 size matches the base used by ScaledWith and
        /// ScaledHeight.
        /// </summary>
        private void InitializeComponent()
        {
            this.titleLabel = new System.Windows.Forms.Label();
            this.averageValueLabel = new System.Windows.Forms.Label();
            this.averageTimePie = new HorizontalPieGraph();
            this.maxValueLabel = new System.Windows.Forms.Label();
            this.maxTimePie = new HorizontalPieGraph();
            this.totalValueLabel = new System.Windows.Forms.Label();
            this.totalTimePie = new HorizontalPieGraph();
            this.maxLabel = new System.Windows.Forms.Label();
            this.averageLabel = new System.Windows.Forms.Label();
            this.totalLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // titleLabel
            // 
            this.titleLabel.AutoSize = true;
            this.titleLabel.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)) );
            this.titleLabel.Location = new System.Drawing.Point( 36, 0 );
            this.titleLabel.Name = "titleLabel";
            this.titleLabel.Size = new System.Drawing.Size( 98, 13 );
            this.titleLabel.TabIndex = 48;
            this.titleLabel.Text = "Execution Time";
            // 
            // averageValueLabel
            // 
            this.averageValueLabel.AutoSize = true;
            this.averageValueLabel.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)) );
            this.averageValueLabel.Location = new System.Drawing.Point( 107, 49 );
            this.averageValueLabel.Name = "averageValueLabel";
            this.averageValueLabel.Size = new System.Drawing.Size( 13, 13 );
            this.averageValueLabel.TabIndex = 47;
            this.averageValueLabel.Text = "|";
            // 
            // averageTimePie
            // 
            this.averageTimePie.BorderColor = System.Drawing.Color.Empty;
            this.averageTimePie.Location = new System.Drawing.Point( 45, 50 );
            this.averageTimePie.Name = "averageTimePie";
            this.averageTimePie.Size = new System.Drawing.Size( 61, 10 );
            this.averageTimePie.TabIndex = 46;
            this.averageTimePie.Text = "horizontalPieGraph2";
            // 
            // maxValueLabel
            // 
            this.maxValueLabel.AutoSize = true;
            this.maxValueLabel.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)) );
            this.maxValueLabel.Location = new System.Drawing.Point( 107, 32 );
            this.maxValueLabel.Name = "maxValueLabel";
            this.maxValueLabel.Size = new System.Drawing.Size( 13, 13 );
            this.maxValueLabel.TabIndex = 45;
            this.maxValueLabel.Text = "|";
            // 
            // maxTimePie
            // 
            this.maxTimePie.BorderColor = System.Drawing.Color.Empty;
            this.maxTimePie.Location = new System.Drawing.Point( 45, 34 );
            this.maxTimePie.Name = "maxTimePie";
            this.maxTimePie.Size = new System.Drawing.Size( 61, 10 );
            this.maxTimePie.TabIndex = 44;
            this.maxTimePie.Text = "horizontalPieGraph2";
            // 
            // totalValueLabel
            // 
            this.totalValueLabel.AutoSize = true;
            this.totalValueLabel.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)) );
            this.totalValueLabel.Location = new System.Drawing.Point( 107, 16 );
            this.totalValueLabel.Name = "totalValueLabel";
            this.totalValueLabel.Size = new System.Drawing.Size( 13, 13 );
            this.totalValueLabel.TabIndex = 43;
            this.totalValueLabel.Text = "|";
            // 
            // totalTimePie
            // 
            this.totalTimePie.BorderColor = System.Drawing.Color.Empty;
            this.totalTimePie.Location = new System.Drawing.Point( 45, 18 );
            this.totalTimePie.Name = "totalTimePie";
            this.totalTimePie.Size = new System.Drawing.Size( 61, 10 );
            this.totalTimePie.TabIndex = 42;
            this.totalTimePie.Text = "horizontalPieGraph1";
            // 
            // maxLabel
            // 
            this.maxLabel.AutoSize = true;
            this.maxLabel.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)) );
            this.maxLabel.Location = new System.Drawing.Point( 0, 32 );
            this.maxLabel.Name = "maxLabel";
            this.maxLabel.Size = new System.Drawing.Size( 27, 13 );
            this.maxLabel.TabIndex = 41;
            this.maxLabel.Text = "Max:";
            // 
            // averageLabel
            // 
            this.averageLabel.AutoSize = true;
            this.averageLabel.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)) );
            this.averageLabel.Location = new System.Drawing.Point( 0, 48 );
            this.averageLabel.Name = "averageLabel";
            this.averageLabel.Size = new System.Drawing.Size( 23, 13 );
            this.averageLabel.TabIndex = 40;
            this.averageLabel.Text = "Avg:";
            // 
            // totalLabel
            // 
            this.totalLabel.AutoSize = true;
            this.totalLabel.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)) );
            this.totalLabel.Location = new System.Drawing.Point( 0, 16 );
            this.totalLabel.Name = "totalLabel";
            this.totalLabel.Size = new System.Drawing.Size( 30, 13 );
            this.totalLabel.TabIndex = 39;
            this.totalLabel.Text = "Total:";
            // 
            // ExecutionTimesControl
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.Controls.Add( this.titleLabel );
            this.Controls.Add( this.averageValueLabel );
            this.Controls.Add( this.averageTimePie );
            this.Controls.Add( this.maxValueLabel );
            this.Controls.Add( this.maxTimePie );
            this.Controls.Add( this.totalValueLabel );
            this.Controls.Add( this.totalTimePie );
            this.Controls.Add( this.maxLabel );
            this.Controls.Add( this.averageLabel );
            this.Controls.Add( this.totalLabel );
            this.Name = "ExecutionTimesControl";
            this.Size = new System.Drawing.Size( 189, 66 );
            this.ResumeLayout( false );
            this.PerformLayout();
        }

        #endregion
    }
}
