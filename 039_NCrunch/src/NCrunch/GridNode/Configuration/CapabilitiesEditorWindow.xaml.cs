/*
 * Edits a capability set as text in a dialog. The constructor shows the set one value per line. OK
 * parses the edited lines into a new set and closes with a true result, and Cancel closes with
 * false.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.TestExecution;

namespace NCrunch.GridNode.Configuration
{
    /// <summary>
    /// Interaction logic for CapabilitiesEditorWindow.xaml
    /// </summary>
    public partial class CapabilitiesEditorWindow
    {
        public CapabilitiesEditorWindow(CapabilitySet capabilities)
        {
            InitializeComponent();

            Capabilities = capabilities;
            // The values are joined with CRLF, one per line, which matches the line split done
            // when OK is pressed.
            Text.Text = ((IEnumerable<string>) capabilities.Values).JoinAsStrings("\r\n");
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            Capabilities = new CapabilitySet(Text.Text.SplitByLineEndings());
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Gets the capabilities.
        /// </summary>
        public CapabilitySet Capabilities { get; private set; }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
