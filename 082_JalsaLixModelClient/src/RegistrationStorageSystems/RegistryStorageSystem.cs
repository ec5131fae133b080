namespace JalsaLix.Model.Client.RegistrationStorageSystems
{
	using Microsoft.Win32;

	/// <summary>
	/// Keeps licence details as string values under Software\&lt;product&gt;: in HKEY_LOCAL_MACHINE
	/// for MachineWide, otherwise in HKEY_CURRENT_USER. (Mono keeps its registry under
	/// ~/.mono/registry and /etc/mono/registry.)
	/// </summary>
	internal class RegistryStorageSystem : IRegistrationStorageSystem
	{
		private readonly RegistryKey _root;
		private readonly string _keyPath;

		public RegistryStorageSystem(string productName, StorageLevel storageLevel)
		{
			_root = storageLevel == StorageLevel.MachineWide ? Registry.LocalMachine : Registry.CurrentUser;
			_keyPath = @"Software\" + productName;
		}

		public LicenseDetails LicenseDetails
		{
			get
			{
				using (var key = _root.OpenSubKey(_keyPath))
				{
					if (key == null)
						return null;

					return LicenseDetailsValues.FromValues(name => key.GetValue(name) as string);
				}
			}
		}

		public void SaveLicenseDetails(LicenseDetails licenseDetails)
		{
			using (var key = _root.CreateSubKey(_keyPath))
			{
				if (licenseDetails == null)
				{
					foreach (var name in LicenseDetailsValues.Names)
						key.DeleteValue(name, false);
					return;
				}

				foreach (var value in LicenseDetailsValues.ToValues(licenseDetails))
					key.SetValue(value.Key, value.Value);
			}
		}
	}
}
