/*
 * Maps a strategy dictionary onto raw memory and reports how many bytes it occupies.
 */
namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	public interface IRdiTypeHandlingStrategyProvider
	{
		unsafe RdiTypeHandlingStrategyDictionary MapToDictionaryInMemory(byte* memoryPosition);

		int GetDictionarySizeInMemory();
	}
}
