/*
 * Lets the user pick one of three licensing modes (evaluation, a user name plus key, or a license
 * server) and hands the choice to a UserManager. Show stores the manager, loads its saved details,
 * sets the radio buttons and text boxes from them, and then runs the window modally. Every radio
 * or text change goes through refreshAllDerivedState, which enables the matching inputs and asks
 * the manager to check what was entered. The check result decides the status colour and whether OK
 * and Remove License can be pressed.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using Ionic.Zip;
using JalsaLix.Model.Client.RegistrationStorageSystems;
using nCrunch.Common;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace JalsaLix.Model.Client
{
	partial class LicenseEntryWindow : Form, ILicenseEntryWindow
	{
		/// <summary>
		/// Set by Show before any handler can run; each event handler reads it.
		/// </summary>
		private UserManager _manager;
		private bool _licenseServerLeaseRequired;
		private IntPtr _mainWindowHandle = IntPtr.Zero;

		[DllImport( "user32.dll", SetLastError = true )]
		static extern IntPtr SetParent( IntPtr hWndChild, IntPtr hWndNewParent );

		public LicenseEntryWindow()
		{
			InitializeComponent();
		}

		public void Show( UserManager manager, IntPtr mainWindowHandle , string initialMessage, bool licenseServerLeaseRequired )
		{
			_mainWindowHandle = mainWindowHandle;
			_licenseServerLeaseRequired = licenseServerLeaseRequired;
			_manager = manager;

			setVersionText();
			// The unique ID field is shown only when a server lease is required; the server URL
			// box stays visible.
			ServerUserName.Visible = ServerUserNameLabel.Visible = licenseServerLeaseRequired;

			_manager.TryLoadLicenseDetails();

			UseEvaluationLicenseRB.Enabled = _manager.IsEvaluationLicenseAvailable();
			if ( !UseEvaluationLicenseRB.Enabled )
			{
				UseEvaluationLicenseRB.Font = new Font( UseEvaluationLicenseRB.Font, FontStyle.Strikeout );
			}

			// Must run after the evaluation button's Enabled state is set, because it reads that
			// state. Setting Checked and Text here already raises the change handlers, so _manager
			// has to be assigned before this call.
			setDefaultFormValuesUsingExistingState();

			refreshAllDerivedState();

			// Applied after the refresh, which would otherwise overwrite the status text and
			// colour.
			if ( initialMessage != null )
			{
				StatusLabel.ForeColor = Color.Red;
				StatusLabel.Text = initialMessage;
			}

			if ( EnvironmentHelper.IsRider )
			{
				this.ShowDialogInFront( _mainWindowHandle );
			}
			else
			{
				if ( _mainWindowHandle.ToInt32() != 0 )
				{
					this.ShowDialogInFront( mainWindowHandle );
				}
				else
				{
					ShowDialog();
				}
			}
		}

		private void setVersionText()
		{
			var nCrunchAssembly = GetAssemblyByFileName( AppDomain.CurrentDomain, "nCrunch.VSAddIn" );
			if ( nCrunchAssembly != null )
			{
				var version = nCrunchAssembly.GetName().Version;
				VersionLabel.Text = string.Format( "NCrunch v{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision );
			}
		}

		private string UserNameText
		{
			get
			{
				return string.IsNullOrEmpty( UserName.Text ) ? null : UserName.Text;
			}
		}

		private string RegistrationKeyText
		{
			get
			{
				return string.IsNullOrEmpty( RegistrationKey.Text ) ? null : RegistrationKey.Text;
			}
		}

		/// <summary>
		/// Drops assemblies whose manifest module type is in System.Reflection.Emit, so in-memory
		/// assemblies are skipped before their Location is read.
		/// </summary>
		public static Assembly[] GetNonReflectionAssemblies( AppDomain domain )
		{
			return domain.GetAssemblies().Where( a => a.ManifestModule.GetType().Namespace != "System.Reflection.Emit" ).ToArray();
		}

		public static Assembly GetAssemblyByFileName( AppDomain domain, string assemblyFileName )
		{
			// Prefix match on the file name without extension, so "Foo" matches both Foo.dll and
			// Foo.Bar.dll. The first match in the domain's load order is returned, or null if none
			// match.
			var matchingAssemblies = GetNonReflectionAssemblies( domain ).Where( a => Path.GetFileNameWithoutExtension( a.Location ).StartsWith( assemblyFileName ) ).ToArray();
			if ( !matchingAssemblies.Any() )
			{
				return null;
			}
			return matchingAssemblies.First();
		}

		private void OKButton_Click( object sender, EventArgs e )
		{
			if ( UseEvaluationLicenseRB.Checked )
			{
				_manager.SetEvaluationLicense();
			}
			else if ( EnterLicenseKeyRB.Checked )
			{
				_manager.SetUserRegistrationDetails( UserNameText, RegistrationKeyText );
			}
			else
			{
				// A failed server check returns early and keeps the window open. The server
				// details are stored and polling starts only after a check passes.
				if ( !checkEnteredLicenseDetails() )
				{
					return;
				}

				_manager.SetLicenseServerDetails( ServerUserName.Text, ServerUrl.Text );
				_manager.StartPollingLicenseServer();
			}

			Close();
		}

		private void CancelButton_Click( object sender, EventArgs e )
		{
			Close();
		}

		private void LicenseChanged( object sender, EventArgs e )
		{
			refreshAllDerivedState();
		}

		private void RadioButton_CheckedChanged( object sender, EventArgs e )
		{
			refreshAllDerivedState();
		}

		private void setDefaultFormValuesUsingExistingState()
		{
			// Evaluation mode is preselected only when it is available and the saved license is an
			// evaluation or has an empty name and key. Otherwise a saved server setting wins, and
			// key entry is the fallback.
			if ( UseEvaluationLicenseRB.Enabled )
			{
				if ( _manager.IsEvaluationLicense || ( _manager.LicenseName == string.Empty && _manager.RegistrationKey == string.Empty ) )
				{
					UseEvaluationLicenseRB.Checked = true;
					UserName.Text = RegistrationKey.Text = string.Empty;
					return;
				}
			}

			if ( _manager.IsUsingLicenseServer )
			{
				UseLicenseServerRB.Checked = true;
				ServerUrl.Text = _manager.ServerUrl;
				ServerUserName.Text = _manager.ServerUserName;
				return;
			}

			EnterLicenseKeyRB.Checked = true;
			UserName.Text = _manager.LicenseName;
			RegistrationKey.Text = _manager.RegistrationKey;
		}

		private void refreshAllDerivedState()
		{
			// In evaluation mode the result of the check is overridden: buttons are set as for a
			// valid result, and the evaluation message replaces the status text.
			if ( UseEvaluationLicenseRB.Checked )
			{
				UserName.Enabled = RegistrationKey.Enabled = false;
				ServerUrl.Enabled = ServerUserName.Enabled = false;
				RegistrationKeyLabel.ForeColor = UserNameLabel.ForeColor = SystemColors.ButtonShadow;
				ServerUrlLabel.ForeColor = ServerUserNameLabel.ForeColor = SystemColors.ButtonShadow;

				checkEnteredLicenseDetails();
				setLicenseStatusFromCheckResult( true );
				StatusLabel.Text = _manager.GetEvaluationMessage();
			}
			else if ( EnterLicenseKeyRB.Checked )
			{
				UserName.Enabled = RegistrationKey.Enabled = true;
				ServerUrl.Enabled = ServerUserName.Enabled = false;
				RegistrationKeyLabel.ForeColor = UserNameLabel.ForeColor = SystemColors.ControlText;
				ServerUrlLabel.ForeColor = ServerUserNameLabel.ForeColor = SystemColors.ButtonShadow;

				checkEnteredLicenseDetails();
			}
			else
			{
				// Server mode does no check here and marks the state valid. The server is
				// contacted only when OK is pressed.
				UserName.Enabled = RegistrationKey.Enabled = false;
				ServerUrl.Enabled = ServerUserName.Enabled = true;
				RegistrationKeyLabel.ForeColor = UserNameLabel.ForeColor = SystemColors.ButtonShadow;
				ServerUrlLabel.ForeColor = ServerUserNameLabel.ForeColor = SystemColors.ControlText;

				StatusLabel.Text = string.Empty;
				setLicenseStatusFromCheckResult( true );
			}
		}

		private void setLicenseStatusFromCheckResult( bool resultIsValid )
		{
			StatusLabel.ForeColor = resultIsValid ? Color.Green : Color.Red;
			// OK is always enabled in server mode, so the server check can run on click. Remove
			// License needs a valid result and is never enabled in server or evaluation mode.
			OKButton.Enabled = UseLicenseServerRB.Checked | resultIsValid;
			RemoveLicenseButton.Enabled = !UseLicenseServerRB.Checked & resultIsValid && !UseEvaluationLicenseRB.Checked;
		}

		private bool checkEnteredLicenseDetails()
		{
			LicenseDetails licenseDetails;
			if ( UseLicenseServerRB.Checked )
			{
				licenseDetails = LicenseDetails.CreateForLicenseServer( ServerUrl.Text, ServerUserName.Text, string.Empty, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue );
				StatusLabel.Text = "Connecting to license server ...";
				StatusLabel.ForeColor = Color.Blue;
			}
			else
			{
				// Empty boxes are passed as null through UserNameText and RegistrationKeyText.
				licenseDetails = LicenseDetails.CreateForUser( UserNameText, RegistrationKeyText, DateTime.MinValue );
			}

			var checkResult = _manager.CheckLicense( licenseDetails );
			setLicenseStatusFromCheckResult( checkResult.IsValid );
			StatusLabel.Text = checkResult.Message;
			return checkResult.IsValid;
		}

		private void BuyLicenseLink_LinkClicked( object sender, LinkLabelLinkClickedEventArgs e )
		{
			Process.Start( new ProcessStartInfo( "https://www.vendor.example/buy" ) { UseShellExecute = true } );
		}

		private void UserNameHelpLink_Click( object sender, EventArgs e )
		{
			Process.Start( new ProcessStartInfo( "https://www.vendor.example/documentation/tools_license-server_my-unique-id" ) { UseShellExecute = true } );
		}

		private void RemoveLicenseButton_Click( object sender, EventArgs e )
		{
			_manager.RemoveLicense();
			// The change events fire only if a value actually changes, so the explicit refresh
			// below updates the form even when key mode was already selected and the boxes were
			// already empty.
			EnterLicenseKeyRB.Checked = true;
			UserName.Text = "";
			RegistrationKey.Text = "";
			refreshAllDerivedState();
		}
	}
}
