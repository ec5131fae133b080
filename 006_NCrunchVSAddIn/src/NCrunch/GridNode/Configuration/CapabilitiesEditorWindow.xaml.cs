/*
 * Dialog that edits a capability set as text, one value per line. OK rebuilds the set from the
 * lines and sets DialogResult to true. Cancel leaves Capabilities as it was passed in.
 */
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.TestExecution;
using System.Windows;

namespace NCrunch.GridNode.Configuration
{
	/// <summary>
	/// Interaction logic for CapabilitiesEditorWindow.xaml
	/// </summary>
	public partial class CapabilitiesEditorWindow : Window
	{
		public CapabilitiesEditorWindow(CapabilitySet capabilities)
		{
			InitializeComponent();

			Capabilities = capabilities;
			Text.Text = capabilities.Values.JoinAsStrings("\r\n");
		}

		private void OKButton_Click(object sender, RoutedEventArgs e)
		{
			Capabilities = new CapabilitySet(Text.Text.SplitByLineEndings());
			DialogResult = true;
			Close();
		}

		public CapabilitySet Capabilities { get; private set; }

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}		
	}
}
