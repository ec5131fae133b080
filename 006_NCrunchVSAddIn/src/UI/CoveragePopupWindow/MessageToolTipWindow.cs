using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Core;

namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
    /// <summary>
    /// Margin tooltip showing a marker's message (an exception, or the tests starting on the
    /// line): a coloured prefix, the message and a suffix, with the execution times beneath when
    /// the specification includes them.
    /// </summary>
    public class MessageToolTipWindow : ToolTipWindow
    {
        private readonly Panel _panel;
        private readonly Label _prefixLabel;
        private readonly Label _messageLabel;
        private readonly Label _suffixLabel;
        private readonly ExecutionTimesControl _executionTimes;
        private LightweightColor _prefixColor;

        public MessageToolTipWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            _prefixLabel = newLabel(FontStyle.Bold);
            _messageLabel = newLabel(FontStyle.Regular);
            _suffixLabel = newLabel(FontStyle.Italic);
            _executionTimes = new ExecutionTimesControl();

            var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(4), WrapContents = false };
            layout.Controls.AddRange(new Control[] { _prefixLabel, _messageLabel, _suffixLabel, _executionTimes });
            _panel = new Panel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BorderStyle = BorderStyle.FixedSingle };
            _panel.Controls.Add(layout);
            Controls.Add(_panel);
        }

        public override MarkerToolTipType ToolTipType => MarkerToolTipType.Message;

        public override void ApplyLineDetails(MarkerToolTipSpecification markerToolTipSpecification)
        {
            _prefixColor = markerToolTipSpecification.PrefixColor;
            showText(_prefixLabel, markerToolTipSpecification.Prefix);
            showText(_messageLabel, markerToolTipSpecification.Message);
            showText(_suffixLabel, markerToolTipSpecification.Suffix);

            _executionTimes.Visible = markerToolTipSpecification.IncludeExecutionTimes;
            if (markerToolTipSpecification.IncludeExecutionTimes)
                _executionTimes.ApplyLineDetails(markerToolTipSpecification);
            BindToColors();
        }

        public override void BindToColors()
        {
            var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();
            var background = colorCoordinator.CurrentBackgroundColor;
            BackColor = _panel.BackColor = Color.FromArgb(background.ToArgb());
            _messageLabel.ForeColor = _suffixLabel.ForeColor = Color.FromArgb(colorCoordinator.CurrentForegroundColor.ToArgb());
            // The prefix keeps its own colour (red for exceptions) unless it would disappear into
            // the background.
            _prefixLabel.ForeColor = Color.FromArgb(_prefixColor.MakeVisibleOver(background).ToArgb());
            _executionTimes.BindToColors();
        }

        private static Label newLabel(FontStyle style)
        {
            var label = new Label { AutoSize = true, MaximumSize = new Size(600, 0) };
            label.Font = new Font(label.Font, style);
            return label;
        }

        private static void showText(Label label, string text)
        {
            label.Text = text;
            label.Visible = !string.IsNullOrEmpty(text);
        }
    }
}
