namespace JalsaLix.Model.Client.RegistrationStorageSystems
{
	using System;

	/// <summary>
	/// Keeps licence details in the application data folder: the user's roaming one for User, the
	/// user's local one for Machine and the one shared by all users for MachineWide.
	/// </summary>
	internal class UserDataStorageSystem : FileStorageSystem
	{
		public UserDataStorageSystem(string productName, StorageLevel storageLevel)
			: base(Environment.GetFolderPath(getFolder(storageLevel)), productName)
		{
		}

		private static Environment.SpecialFolder getFolder(StorageLevel storageLevel)
		{
			switch (storageLevel)
			{
				case StorageLevel.Machine:
					return Environment.SpecialFolder.LocalApplicationData;
				case StorageLevel.MachineWide:
					return Environment.SpecialFolder.CommonApplicationData;
				default:
					return Environment.SpecialFolder.ApplicationData;
			}
		}
	}
}
