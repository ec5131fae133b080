namespace JalsaLix.Model.Client.RegistrationStorageSystems
{
	/// <summary>
	/// Where licence details are kept. User: the current user's registry and roaming application
	/// data. Machine: the current user's registry and local application data (and the temp folder).
	/// MachineWide: the machine's registry and the application data shared by all users, so every
	/// account on the machine sees a licence stored by an administrator.
	/// </summary>
	public enum StorageLevel
	{
		User,
		Machine,
		MachineWide
	}
}
