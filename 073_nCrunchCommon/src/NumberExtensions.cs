namespace nCrunch.Common
{
	public static class NumberExtensions
	{
		/// <summary>
		/// Rounds up to the next multiple of 4: 61 gives 64 and 64 stays 64.
		/// </summary>
		public static int AlignToMultipleOf4(this int value)
		{
			return (value + 3) & ~3;
		}

		public static uint AlignToMultipleOf4(this uint value)
		{
			return (value + 3) & ~3u;
		}
	}
}
