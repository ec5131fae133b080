/*
 * Shows a line's total, average and maximum execution times, each as a number label beside a
 * horizontal two-section graph. The constructor builds three two-element section arrays and hands
 * them to their graphs. ApplyLineDetails later overwrites the values in those same arrays and
 * calls RefreshData, so the control and the graphs share the section objects. BindToColors
 * recolours labels, filler sections and graph borders from the current theme, independent of the
 * data.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Core;
using nCrunch.Common;
using nCrunch.Client.Settings;
using nCrunch.Core.Settings;
using nCrunch.Client.UI;
using System.Linq;
using nCrunch.Client.Model.CodeCoverage.UI;

namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
    public class ExecutionTimesControl : UserControl
    {
        /// <summary>
        /// In each array, index 0 holds the measured time and index 1 the filler up to the
        /// sensitivity threshold.
        /// </summary>
        private readonly PieSection[] _totalSections;
        private readonly PieSection[] _averageSections;
        private readonly PieSection[] _maxSections;
        private IUIScaling _uiScaling;

        private IContainer components;
        private Label label1;
        private Label AverageMSLabel;
        private HorizontalPieGraph AverageGraph;
        private Label MaxMSLabel;
        private HorizontalPieGraph MaxGraph;
        private Label TotalMSLabel;
        private HorizontalPieGraph TotalGraph;
        private Label label6;
        private Label label5;
        private Label label4;

        /// <summary>
        /// Resolved from the service locator on first access, then cached.
        /// </summary>
        public IUIScaling UIScaling => _uiScaling ?? (_uiScaling = ServiceLocator.Get<IUIScaling>());

        /// <summary>
        /// The 189x66 designer size, multiplied by the current scaling factor and truncated to a
        /// whole number.
        /// </summary>
        public double ScaledWith => (int) (189 * UIScaling.GetScalingFactor(this));
        public double ScaledHeight => (int) (66 * UIScaling.GetScalingFactor(this));

        public ExecutionTimesControl()
        {
            InitializeComponent();
            var sectionColor = LightweightColor.Colors.MediumYellow;

            _averageSections = new[] {new PieSection(1, sectionColor), new PieSection(1, LightweightColor.Colors.White)};
            AverageGraph.SetSections(_averageSections);

            _totalSections = new[] { new PieSection(1, sectionColor), new PieSection(1, LightweightColor.Colors.White) };
            TotalGraph.SetSections(_totalSections);

            _maxSections = new[] {new PieSection(1, sectionColor), new PieSection(1, LightweightColor.Colors.White)};
            MaxGraph.SetSections(_maxSections);
        }

        public void ApplyLineDetails(MarkerToolTipSpecification markerToolTipSpecification)
        {
            var markerFields = markerToolTipSpecification.MarkerFields;
            // The configured sensitivity sets the span each graph represents, so measured plus
            // filler sum to this value until a time exceeds it.
            var maxTime = (int) ServiceLocator.Get<ClientSettings>().MarkerPerformanceDisplaySensitivity.Get();

            // The graph value is truncated to int, while the label shows the time truncated to
            // long.
            _totalSections[0].Value = (int) markerFields.TotalExecutionTimeInMilliseconds;
            _totalSections[1].Value = getGraphUpperSection((int)markerFields.TotalExecutionTimeInMilliseconds, maxTime);
            TotalGraph.RefreshData();
            TotalMSLabel.Text = ((long)markerFields.TotalExecutionTimeInMilliseconds).FormatAsSeparatedString();

            _averageSections[0].Value = (int) markerFields.AverageExecutionTimeInMilliseconds;
            _averageSections[1].Value = getGraphUpperSection((int)markerFields.AverageExecutionTimeInMilliseconds, maxTime);
            AverageGraph.RefreshData();
            AverageMSLabel.Text = ((long)markerFields.AverageExecutionTimeInMilliseconds).FormatAsSeparatedString();

            _maxSections[0].Value = (int) markerFields.MaxExecutionTimeInMilliseconds;
            _maxSections[1].Value = getGraphUpperSection((int) markerFields.MaxExecutionTimeInMilliseconds, maxTime);
            MaxGraph.RefreshData();
            MaxMSLabel.Text = ((long)markerFields.MaxExecutionTimeInMilliseconds).FormatAsSeparatedString();
        }

        /// <summary>
        /// Returns maxTime minus value, clamped at zero. For example, maxTime 100 and value 30 give
        /// sections 30 and 70, and value 150 gives 0, so only the measured section remains.
        /// </summary>
        private int getGraphUpperSection(int value, int maxTime)
        {
            var result = maxTime - value;
            return result < 0 ? 0 : result;
        }

        public void BindToColors()
        {
            var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();

            var foreColor = colorCoordinator.CurrentForegroundColor.ToSystemColor();
            foreach (var label in Controls.OfType<Label>())
                label.ForeColor = foreColor;

            // Only the filler sections follow the theme; the measured sections keep the yellow set
            // in the constructor.
            _totalSections[1].Color = colorCoordinator.CurrentBackgroundColor;
            _maxSections[1].Color = colorCoordinator.CurrentBackgroundColor;
            _averageSections[1].Color = colorCoordinator.CurrentBackgroundColor;

            TotalGraph.BorderColor = MaxGraph.BorderColor = AverageGraph.BorderColor = colorCoordinator.CurrentForegroundColor.Tint(colorCoordinator.CurrentBackgroundColor, 75).ToSystemColor();

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: a title row, then Total, Max and Avg rows at y 16, 32 and 48, each with
        /// a name label, a graph and a value label.
        /// </summary>
        private void InitializeComponent()
        {
            label1 = new Label();
            AverageMSLabel = new Label();
            AverageGraph = new HorizontalPieGraph();
            MaxMSLabel = new Label();
            MaxGraph = new HorizontalPieGraph();
            TotalMSLabel = new Label();
            TotalGraph = new HorizontalPieGraph();
            label6 = new Label();
            label5 = new Label();
            label4 = new Label();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Font = new Font("Calibri", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            label1.Location = new Point(36, 0);
            label1.Name = "label1";
            label1.Size = new Size(98, 13);
            label1.TabIndex = 48;
            label1.Text = "Execution Time (ms)";
            // 
            // AverageMSLabel
            // 
            AverageMSLabel.AutoSize = true;
            AverageMSLabel.Font = new Font("Calibri", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            AverageMSLabel.Location = new Point(107, 49);
            AverageMSLabel.Name = "AverageMSLabel";
            AverageMSLabel.Size = new Size(13, 13);
            AverageMSLabel.TabIndex = 47;
            AverageMSLabel.Text = "0";
            // 
            // AverageGraph
            // 
            AverageGraph.BorderColor = Color.Empty;
            AverageGraph.Location = new Point(45, 50);
            AverageGraph.Name = "AverageGraph";
            AverageGraph.Size = new Size(61, 10);
            AverageGraph.TabIndex = 46;
            AverageGraph.Text = "horizontalPieGraph2";
            // 
            // MaxMSLabel
            // 
            MaxMSLabel.AutoSize = true;
            MaxMSLabel.Font = new Font("Calibri", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            MaxMSLabel.Location = new Point(107, 32);
            MaxMSLabel.Name = "MaxMSLabel";
            MaxMSLabel.Size = new Size(13, 13);
            MaxMSLabel.TabIndex = 45;
            MaxMSLabel.Text = "0";
            // 
            // MaxGraph
            // 
            MaxGraph.BorderColor = Color.Empty;
            MaxGraph.Location = new Point(45, 34);
            MaxGraph.Name = "MaxGraph";
            MaxGraph.Size = new Size(61, 10);
            MaxGraph.TabIndex = 44;
            MaxGraph.Text = "horizontalPieGraph2";
            // 
            // TotalMSLabel
            // 
            TotalMSLabel.AutoSize = true;
            TotalMSLabel.Font = new Font("Calibri", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            TotalMSLabel.Location = new Point(107, 16);
            TotalMSLabel.Name = "TotalMSLabel";
            TotalMSLabel.Size = new Size(13, 13);
            TotalMSLabel.TabIndex = 43;
            TotalMSLabel.Text = "0";
            // 
            // TotalGraph
            // 
            TotalGraph.BorderColor = Color.Empty;
            TotalGraph.Location = new Point(45, 18);
            TotalGraph.Name = "TotalGraph";
            TotalGraph.Size = new Size(61, 10);
            TotalGraph.TabIndex = 42;
            TotalGraph.Text = "horizontalPieGraph1";
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Font = new Font("Calibri", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            label6.Location = new Point(0, 32);
            label6.Name = "label6";
            label6.Size = new Size(27, 13);
            label6.TabIndex = 41;
            label6.Text = "Max";
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Font = new Font("Calibri", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            label5.Location = new Point(0, 48);
            label5.Name = "label5";
            label5.Size = new Size(23, 13);
            label5.TabIndex = 40;
            label5.Text = "Avg";
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Font = new Font("Calibri", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            label4.Location = new Point(0, 16);
            label4.Name = "label4";
            label4.Size = new Size(30, 13);
            label4.TabIndex = 39;
            label4.Text = "Total";
            // 
            // ExecutionTimesControl
            // 
            AutoScaleMode = AutoScaleMode.Inherit;
            Controls.Add(label1);
            Controls.Add(AverageMSLabel);
            Controls.Add(AverageGraph);
            Controls.Add(MaxMSLabel);
            Controls.Add(MaxGraph);
            Controls.Add(TotalMSLabel);
            Controls.Add(TotalGraph);
            Controls.Add(label6);
            Controls.Add(label5);
            Controls.Add(label4);
            Name = "ExecutionTimesControl";
            Size = new Size(189, 66);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
