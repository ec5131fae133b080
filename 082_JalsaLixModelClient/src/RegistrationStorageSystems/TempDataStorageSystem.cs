namespace JalsaLix.Model.Client.RegistrationStorageSystems
{
	using System.IO;

	/// <summary>
	/// Keeps licence details in the temp folder.
	/// </summary>
	internal class TempDataStorageSystem : FileStorageSystem
	{
		public TempDataStorageSystem(string productName)
			: base(Path.GetTempPath(), productName)
		{
		}
	}
}
