/*
 * Puts every name in bucket 0, whatever arguments are passed.
 */
namespace nCrunch.Compiler.OldStaticManipulation.Symbols
{
	public class HashBucketAllocator
	{
		public int GetHashBucketId (string name, int nameLocationInNameIndex)
		{
			return 0;
		}
	}
}
