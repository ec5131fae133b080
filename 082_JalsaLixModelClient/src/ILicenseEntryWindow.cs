namespace JalsaLix.Model.Client
{
	/// <summary>
	/// The licence entry dialog. Show returns once the dialog has closed.
	/// </summary>
	internal interface ILicenseEntryWindow
	{
		void Show(UserManager manager, nint mainWindowHandle, string initialMessage, bool licenseServerLeaseRequired);
	}
}
