namespace JalsaLix.Model.Client.RegistrationStorageSystems
{
	/// <summary>
	/// One place where licence details are kept. LicenseDetails is null when nothing is stored;
	/// saving null removes what is stored.
	/// </summary>
	internal interface IRegistrationStorageSystem
	{
		LicenseDetails LicenseDetails { get; }

		void SaveLicenseDetails(LicenseDetails licenseDetails);
	}
}
