/*
 * Reads and writes string values under local machine registry key paths, each addressed by a path
 * and a value name.
 */
namespace nCrunch.Core.Configuration
{
	public partial interface IRegistryWrapper
	{
		void WriteStringToLocalMachine(string path, string valueName, string value);
		string ReadStringFromLocalMachine(string path, string valueName);
	}
}
