/*
 * A borderless tooltip form that summarises the tests covering one code line. ApplyLineDetails
 * reads the marker fields from the specification and builds a title line. It fills a four-segment
 * bar with the counts of current failing, out-of-date failing, out-of-date passing and current
 * passing tests, writes the failure and passing notes, and passes the same specification to the
 * embedded ExecutionTimesControl. BindToColors stores noteForeground, which ApplyLineDetails later
 * gives to a zero-failure note, so it should run first; until it does, that field is the default
 * empty Color.
 */
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Client.UI.EngineState;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
    public class CoverageToolTipWindow : ToolTipWindow
    {
        #region Non-public members

        /// <summary>
        /// Segment order is fixed: ApplyLineDetails writes index 0 to 3 as current failing,
        /// out-of-date failing, out-of-date passing and current passing.
        /// </summary>
        private readonly PieSection[] sections;
        private Color noteForeground;
        private IContainer components;
        private Panel resultDetailsPanel;
        private HorizontalPieGraph testOutcomes;
        private Label failedTestsLabel;
        private Label passingTestsLabel;
        private Label summaryTitleLabel;
        private ExecutionTimesControl executionTimes;

        #endregion

        #region Constructors

        public CoverageToolTipWindow()
        {
            InitializeComponent();

            // Each segment starts at 1 until ApplyLineDetails overwrites it with real counts.
            sections = new[]
                {
                    new PieSection( 1, LightweightColor.Colors.Red ),
                    new PieSection( 1, LightweightColor.Colors.DarkRed ),
                    new PieSection( 1, LightweightColor.Colors.DarkGreen ),
                    new PieSection( 1, LightweightColor.Colors.Green )
                };
            // ApplyLineDetails changes these same PieSection objects and then calls RefreshData on
            // the graph.
            testOutcomes.SetSections( sections );
        }

        #endregion

        #region Managed event handlers

        public override void ApplyLineDetails( MarkerToolTipSpecification markerToolTipSpecification )
        {
            var markerFields = markerToolTipSpecification.MarkerFields;

            string lineText;
            // Example: 2 current failing, 3 current passing and 1 out-of-date passing give 6, so
            // the title reads "6 tests, 1 OOD".
            var totalTestCount = markerFields.NumberOfCurrentFailingTests + markerFields.NumberOfCurrentPassingTests + markerFields.NumberOfOutOfDateFailingTests + markerFields.NumberOfOutOfDatePassingTests;
            if ( totalTestCount == 0 )
            {
                lineText = "Not covered by any tests";
            }
            else if ( totalTestCount == 1 )
            {
                lineText = "Covered by 1 test";
            }
            else
            {
                lineText = totalTestCount + " tests";
            }

            var outOfDateTests = markerFields.NumberOfOutOfDateFailingTests + markerFields.NumberOfOutOfDatePassingTests;
            // The out-of-date suffix is only added when at least one test is out of date, so a
            // line with no stale results shows just the count.
            if ( outOfDateTests >= 1 )
            {
                lineText += ", " + (outOfDateTests) + " OOD";
            }

            summaryTitleLabel.Text = lineText;

            var currentPerformanceSensitivity = ServiceLocator.Get<ClientSettings>().MarkerPerformanceDisplaySensitivity.Get();
            // The execution-time rows read their values from the same specification.
            executionTimes.ApplyLineDetails( markerToolTipSpecification );

            // Failures take the red shades and passes the green ones, with the darker shade in
            // each pair for out-of-date results.
            sections[ 0 ].Value = markerFields.NumberOfCurrentFailingTests;
            sections[ 1 ].Value = markerFields.NumberOfOutOfDateFailingTests;
            sections[ 2 ].Value = markerFields.NumberOfOutOfDatePassingTests;
            sections[ 3 ].Value = markerFields.NumberOfCurrentPassingTests;
            testOutcomes.RefreshData();

            // Out-of-date failures count as failures here, so a line whose only failure is stale
            // still gets the bold red note.
            var failingTestCount = markerFields.NumberOfCurrentFailingTests + markerFields.NumberOfOutOfDateFailingTests;
            failedTestsLabel.Text = TestResultsSummariser.GetTestResultsFailureNote( failingTestCount );

            if ( failingTestCount == 0 )
            {
                failedTestsLabel.ForeColor = noteForeground;
                // A new Font is built from the current one so only the style changes; each call
                // replaces the label's font.
                failedTestsLabel.Font = new Font( failedTestsLabel.Font, FontStyle.Regular );
            }
            else
            {
                failedTestsLabel.ForeColor = Color.FromArgb( LightweightColor.Colors.BlendedRed.ToArgb() );
                failedTestsLabel.Font = new Font( failedTestsLabel.Font, FontStyle.Bold );
            }

            // The passing note likewise counts current and out-of-date passes together.
            passingTestsLabel.Text = TestResultsSummariser.GetTestResultsPassingNote( markerFields.NumberOfCurrentPassingTests + markerFields.NumberOfOutOfDatePassingTests );
        }

        /// <summary>
        /// Returns y minus x clamped at zero, for example diff(3, 10) is 7 and diff(10, 3) is 0.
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

        #endregion

        #region Properties

        public override MarkerToolTipType ToolTipType => MarkerToolTipType.CoverageLine;

        #endregion

        /// <summary>
        /// Takes background and foreground from the shared ColorCoordinator. Panel text uses the
        /// foreground tinted with the background at 50 and the graph border uses 75.
        /// </summary>
        public override void BindToColors()
        {
            var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();

            BackColor = Color.FromArgb( colorCoordinator.CurrentBackgroundColor.ToArgb() );
            resultDetailsPanel.BackColor = Color.FromArgb( colorCoordinator.CurrentBackgroundColor.ToArgb() );

            resultDetailsPanel.ForeColor = Color.FromArgb( colorCoordinator.CurrentForegroundColor.Tint( colorCoordinator.CurrentBackgroundColor, 50 ).ToArgb() );
            noteForeground = Color.FromArgb( colorCoordinator.CurrentForegroundColor.ToArgb() );

            // Only labels that are direct children of the panel are recoloured; the execution-time
            // labels get their colour through executionTimes.BindToColors.
            foreach ( var label in resultDetailsPanel.Controls.OfType<Label>() )
            {
                label.ForeColor = noteForeground;
            }

            testOutcomes.BorderColor = Color.FromArgb( colorCoordinator.CurrentForegroundColor.Tint( colorCoordinator.CurrentBackgroundColor, 75 ).ToArgb() );
            executionTimes.BindToColors();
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
        /// The panel fills the 175 by 121 client area, with the title at the top, the outcome bar
        /// at y 21, the two notes at y 34 and the execution-time control from y 52.
        /// </summary>
        private void InitializeComponent()
        {
            this.resultDetailsPanel = new System.Windows.Forms.Panel();
            this.executionTimes = new ExecutionTimesControl();
            this.summaryTitleLabel = new System.Windows.Forms.Label();
            this.passingTestsLabel = new System.Windows.Forms.Label();
            this.failedTestsLabel = new System.Windows.Forms.Label();
            this.testOutcomes = new HorizontalPieGraph();
            this.resultDetailsPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // resultDetailsPanel
            // 
            this.resultDetailsPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.resultDetailsPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.resultDetailsPanel.Controls.Add( this.executionTimes );
            this.resultDetailsPanel.Controls.Add( this.summaryTitleLabel );
            this.resultDetailsPanel.Controls.Add( this.passingTestsLabel );
            this.resultDetailsPanel.Controls.Add( this.failedTestsLabel );
            this.resultDetailsPanel.Controls.Add( this.testOutcomes );
            this.resultDetailsPanel.Location = new System.Drawing.Point( 0, 0 );
            this.resultDetailsPanel.Name = "resultDetailsPanel";
            this.resultDetailsPanel.Size = new System.Drawing.Size( 175, 121 );
            this.resultDetailsPanel.TabIndex = 0;
            // 
            // executionTimes
            // 
            this.executionTimes.Location = new System.Drawing.Point( 0, 52 );
            this.executionTimes.Name = "ExecutionTimesControl";
            this.executionTimes.Size = new System.Drawing.Size( 175, 69 );
            this.executionTimes.TabIndex = 9;
            // 
            // summaryTitleLabel
            // 
            this.summaryTitleLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.summaryTitleLabel.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)) );
            this.summaryTitleLabel.Location = new System.Drawing.Point( 0, 0 );
            this.summaryTitleLabel.Name = "summaryTitleLabel";
            this.summaryTitleLabel.Size = new System.Drawing.Size( 170, 18 );
            this.summaryTitleLabel.TabIndex = 8;
            this.summaryTitleLabel.Text = "NoteTitle";
            this.summaryTitleLabel.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            // 
            // passingTestsLabel
            // 
            this.passingTestsLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.passingTestsLabel.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)) );
            this.passingTestsLabel.Location = new System.Drawing.Point( 65, 34 );
            this.passingTestsLabel.Name = "passingTestsLabel";
            this.passingTestsLabel.Size = new System.Drawing.Size( 105, 13 );
            this.passingTestsLabel.TabIndex = 7;
            this.passingTestsLabel.Text = "NoteText";
            this.passingTestsLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // failedTestsLabel
            // 
            this.failedTestsLabel.AutoSize = true;
            this.failedTestsLabel.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)) );
            this.failedTestsLabel.Location = new System.Drawing.Point( 3, 34 );
            this.failedTestsLabel.Name = "failedTestsLabel";
            this.failedTestsLabel.Size = new System.Drawing.Size( 58, 13 );
            this.failedTestsLabel.TabIndex = 6;
            this.failedTestsLabel.Text = "NoteText";
            // 
            // testOutcomes
            // 
            this.testOutcomes.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.testOutcomes.BorderColor = System.Drawing.Color.Empty;
            this.testOutcomes.Location = new System.Drawing.Point( 3, 21 );
            this.testOutcomes.Name = "testOutcomes";
            this.testOutcomes.Size = new System.Drawing.Size( 167, 10 );
            this.testOutcomes.TabIndex = 1;
            this.testOutcomes.Text = "horizontalPieGraph1";
            // 
            // CoverageToolTipWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 96F, 96F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size( 175, 121 );
            this.Controls.Add( this.resultDetailsPanel );
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "CoverageToolTipWindow";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "CoverageToolTipWindow";
            this.resultDetailsPanel.ResumeLayout( false );
            this.resultDetailsPanel.PerformLayout();
            this.ResumeLayout( false );
        }

        #endregion
    }
}
