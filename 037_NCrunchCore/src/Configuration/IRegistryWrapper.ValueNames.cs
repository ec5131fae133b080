namespace nCrunch.Core.Configuration
{
	public partial interface IRegistryWrapper
	{
		/// <summary>
		/// The names of the values under the key; none when the key does not exist.
		/// </summary>
		string[] GetValueNamesFromLocalMachine(string path);
	}
}
