/*
 * Lets the user pick one of three license modes (evaluation, a name plus key, or a license server)
 * and passes the choice to a UserManager. Show is the entry point: it stores the manager that
 * every handler uses, loads the saved details, pre-selects a mode from them and then opens the
 * window modally. Each radio or text change reruns refreshAllDerivedState. That method enables the
 * fields of the chosen mode and, for a typed key, validates it through the manager to set the
 * status text and the OK and Remove buttons. OK writes the chosen mode back to the manager and
 * closes the window.
 */
namespace JalsaLix.Model.Client;

using nCrunch.Common;
using JalsaLix.Model.Client.Properties;
using JalsaLix.Model.Client.RegistrationStorageSystems;

using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal partial class LicenseEntryWindow : Form, ILicenseEntryWindow
{
    private UserManager _manager;
    private bool _licenseServerLeaseRequired;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
    private nint _mainWindowHandle;

    public LicenseEntryWindow()
    {
        InitializeComponent();
    }

    public void Show(UserManager manager, nint mainWindowHandle, string initialMessage, bool licenseServerLeaseRequired)
    {
        _mainWindowHandle = mainWindowHandle;
        _licenseServerLeaseRequired = licenseServerLeaseRequired;
        _manager = manager;

        setVersionText();
        // The unique ID field and its label appear only when a license server lease is required;
        // the URL field is always shown.
        ServerUserName.Visible = ServerUserNameLabel.Visible = licenseServerLeaseRequired;

        _manager.TryLoadLicenseDetails();
        // When evaluation is unavailable, the option is disabled and struck through, and
        // setDefaultFormValuesUsingExistingState will not pre-select it.
        UseEvaluationLicenseRB.Enabled = _manager.IsEvaluationLicenseAvailable();
            
        if (!UseEvaluationLicenseRB.Enabled)
            UseEvaluationLicenseRB.Font = new Font(UseEvaluationLicenseRB.Font, FontStyle.Strikeout);

        // Defaults must be set before the refresh, because the refresh reads which radio button is
        // checked.
        setDefaultFormValuesUsingExistingState();
        refreshAllDerivedState();

        // This runs after the refresh so that a caller's message, shown in red, replaces the
        // status text the refresh wrote.
        if (initialMessage != null)
        {
            StatusLabel.ForeColor = Color.Red;
            StatusLabel.Text = initialMessage;
        }

        // Under Rider the dialog is owned by the given handle even when that handle is zero;
        // elsewhere a zero handle falls back to an unowned modal dialog.
        if (EnvironmentHelper.IsRider)
        {
            this.ShowDialogInFront(_mainWindowHandle);
        }
        else if (((IntPtr)_mainWindowHandle).ToInt32() != 0)
        {
            this.ShowDialogInFront(mainWindowHandle);
        }
        else
        {
            this.ShowDialog();
        }
    }

    private void setVersionText()
    {
        // If no matching assembly is loaded, the label keeps its placeholder text from the
        // designer.
        var vsShellAssembly = GetAssemblyByFileName(AppDomain.CurrentDomain, "nCrunch.VSAddIn");

        if (vsShellAssembly != null)
        {
            var addInVersion = vsShellAssembly.GetName().Version;
            VersionLabel.Text = $"NCrunch v{addInVersion.Major}.{addInVersion.Minor}.{addInVersion.Build}.{addInVersion.Revision}";
        }
    }

    /// <summary>
    /// Empty text becomes null, so an untouched field reaches the license check and the manager as
    /// null rather than as an empty string.
    /// </summary>
    private string UserNameText => !string.IsNullOrEmpty(UserName.Text) ? UserName.Text : null;
    private string RegistrationKeyText => !string.IsNullOrEmpty(RegistrationKey.Text) ? RegistrationKey.Text : null;

    /// <summary>
    /// Skips assemblies built in memory, whose manifest module type lives in
    /// System.Reflection.Emit, because they have no file location to match.
    /// </summary>
    public static Assembly[] GetNonReflectionAssemblies(AppDomain domain) =>
        domain
            .GetAssemblies()
            .Where(a => a.ManifestModule.GetType().Namespace != "System.Reflection.Emit")
            .ToArray();

    public static Assembly GetAssemblyByFileName(AppDomain domain, string assemblyFileName)
    {
        var allNonReflectionAssemblies = GetNonReflectionAssemblies(domain);

        // This is a prefix match: the name "Abc" also matches a file "AbcDef.dll". The first match
        // in load order wins.
        var assemblies = allNonReflectionAssemblies.Where(a => Path.GetFileNameWithoutExtension(a.Location).StartsWith(assemblyFileName)).ToArray();

        if (!assemblies.Any())
            return null;

        return assemblies.First();
    }

    private void OKButton_Click(object sender, EventArgs e)
    {
        // Evaluation and key modes are saved without a new check, since OK is only enabled for a
        // key the last refresh found valid. Server mode is checked here instead, and a failed
        // check leaves the window open.
        if (UseEvaluationLicenseRB.Checked)
        {
            _manager.SetEvaluationLicense();
        }
        else if (EnterLicenseKeyRB.Checked)
        {
            _manager.SetUserRegistrationDetails(UserNameText, RegistrationKeyText);
        }
        else
        {
            if (!checkEnteredLicenseDetails())
                return;

            _manager.SetLicenseServerDetails(ServerUserName.Text, ServerUrl.Text);
            _manager.StartPollingLicenseServer();
        }
        Close();
    }

    private void CancelButton_Click(object sender, EventArgs e) => Close();

    private void LicenseChanged(object sender, EventArgs e) => refreshAllDerivedState();

    private void RadioButton_CheckedChanged(object sender, EventArgs e) => refreshAllDerivedState();

    /// <summary>
    /// Evaluation is pre-selected only when it is available and either already in use or no name
    /// and key are stored (both equal to empty strings). Otherwise the stored server or key details
    /// fill their fields.
    /// </summary>
    private void setDefaultFormValuesUsingExistingState()
    {
        if (UseEvaluationLicenseRB.Enabled)
        {
            if (_manager.IsEvaluationLicense || (_manager.LicenseName == string.Empty && _manager.RegistrationKey == string.Empty))
            {
                UseEvaluationLicenseRB.Checked = true;
                UserName.Text = RegistrationKey.Text = string.Empty;
                return;
            }
        }

        if (_manager.IsUsingLicenseServer)
        {
            UseLicenseServerRB.Checked = true;
            ServerUrl.Text = _manager.ServerUrl;
            ServerUserName.Text = _manager.ServerUserName;
        }
        else
        {
            EnterLicenseKeyRB.Checked = true;
            UserName.Text = _manager.LicenseName;
            RegistrationKey.Text = _manager.RegistrationKey;
        }
    }

    private void refreshAllDerivedState()
    {
        // The forced valid result overrides the check made in this branch, so OK stays enabled,
        // Remove stays disabled, and the evaluation message replaces the check's text.
        if (UseEvaluationLicenseRB.Checked)
        {
            UserName.Enabled = RegistrationKey.Enabled = false;
            ServerUrl.Enabled = ServerUserName.Enabled = false;
            RegistrationKeyLabel.ForeColor = UserNameLabel.ForeColor = SystemColors.ButtonShadow;
            ServerUrlLabel.ForeColor = ServerUserNameLabel.ForeColor = SystemColors.ButtonShadow;
            checkEnteredLicenseDetails();
            setLicenseStatusFromCheckResult(true);
            StatusLabel.Text = _manager.GetEvaluationMessage();
        }
        else if (EnterLicenseKeyRB.Checked)
        {
            UserName.Enabled = RegistrationKey.Enabled = true;
            ServerUrl.Enabled = ServerUserName.Enabled = false;
            RegistrationKeyLabel.ForeColor = UserNameLabel.ForeColor = SystemColors.ControlText;
            ServerUrlLabel.ForeColor = ServerUserNameLabel.ForeColor = SystemColors.ButtonShadow;
            checkEnteredLicenseDetails();
        }
        else
        {
            // The server is not contacted while the user types. OK is always enabled here, and the
            // real check runs when OK is clicked.
            UserName.Enabled = RegistrationKey.Enabled = false;
            ServerUrl.Enabled = ServerUserName.Enabled = true;
            RegistrationKeyLabel.ForeColor = UserNameLabel.ForeColor = SystemColors.ButtonShadow;
            ServerUrlLabel.ForeColor = ServerUserNameLabel.ForeColor = SystemColors.ControlText;
            StatusLabel.Text = string.Empty;
            setLicenseStatusFromCheckResult(true);
        }
    }

    private void setLicenseStatusFromCheckResult(bool resultIsValid)
    {
        StatusLabel.ForeColor = resultIsValid ? Color.Green : Color.Red;
        // Example: a valid typed key enables both OK and Remove, and an invalid one disables both.
        // Server mode enables OK and disables Remove whatever the result.
        OKButton.Enabled = UseLicenseServerRB.Checked | resultIsValid;
        RemoveLicenseButton.Enabled = !UseLicenseServerRB.Checked & resultIsValid & !UseEvaluationLicenseRB.Checked;
    }

    private bool checkEnteredLicenseDetails()
    {
        LicenseDetails license;

        if (UseLicenseServerRB.Checked)
        {
            // Server details are checked with an empty string and DateTime.MinValue for the
            // remaining arguments.
            license = LicenseDetails.CreateForLicenseServer(ServerUrl.Text, ServerUserName.Text, string.Empty, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue);

            // This text is replaced by the check's message once CheckLicense returns.
            StatusLabel.Text = "Connecting to license server ...";
            StatusLabel.ForeColor = Color.Blue;
        }
        else
        {
            license = LicenseDetails.CreateForUser(UserNameText, RegistrationKeyText, DateTime.MinValue);
        }

        var checkResult = _manager.CheckLicense(license);

        setLicenseStatusFromCheckResult(checkResult.IsValid);

        StatusLabel.Text = checkResult.Message;
        return checkResult.IsValid;
    }

    private void BuyLicenseLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://www.vendor.example/buy") { UseShellExecute = true });
    }

    private void UserNameHelpLink_Click(object sender, System.EventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://www.vendor.example/documentation/tools_license-server_my-unique-id") { UseShellExecute = true });
    }

    private void RemoveLicenseButton_Click(object sender, System.EventArgs e)
    {
        _manager.RemoveLicense();

        // CheckedChanged and TextChanged fire only when a value actually changes, so the explicit
        // refresh makes sure the buttons and status update even if the form already held these
        // values.
        EnterLicenseKeyRB.Checked = true;
        UserName.Text = "";
        RegistrationKey.Text = "";
        refreshAllDerivedState();
    }
}
