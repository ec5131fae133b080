/*
 * Orders dotted numeric version strings part by part, padding the shorter one with zeros, so "1.2"
 * and "1.2.0" compare equal. Compare is built from two calls to the higher-than test. A part that
 * is not an integer makes int.Parse throw.
 */
namespace JalsaLix.Model.Client
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	public class VersionComparer : IComparer<string>
	{
		public bool IsFirstVersionHigherThanSecond(string firstVersion, string secondVersion)
		{
			// For example, "1.10" against "1.9" gives [1,10] and [1,9], and since 10 > 9 the
			// result is true.
			var firstVersionNumbers = firstVersion.Split('.').Select(int.Parse).ToArray();
			var secondVersionNumbers = secondVersion.Split('.').Select(int.Parse).ToArray();

			int maximumLength = Math.Max(firstVersionNumbers.Length, secondVersionNumbers.Length);
			firstVersionNumbers = padVersionToLength(firstVersionNumbers, maximumLength);
			secondVersionNumbers = padVersionToLength(secondVersionNumbers, maximumLength);

			int currentListIndex = 0;
			while (currentListIndex < maximumLength)
			{
				if (firstVersionNumbers[currentListIndex] > secondVersionNumbers[currentListIndex])
				{
					return true;
				}

				if (firstVersionNumbers[currentListIndex] < secondVersionNumbers[currentListIndex])
				{
					return false;
				}

				currentListIndex++;
			}

			// Equal versions are not higher, so this returns false.
			return false;
		}

		private int[] padVersionToLength(int[] version, int length)
		{
			var paddedList = new List<int>(version);
			for (int paddingIndex = version.Length; paddingIndex < length; paddingIndex++)
			{
				paddedList.Add(0);
			}
			return paddedList.ToArray();
		}

		public int Compare(string x, string y)
		{
			if (IsFirstVersionHigherThanSecond(x, y))
			{
				return 1;
			}

			if (IsFirstVersionHigherThanSecond(y, x))
			{
				return -1;
			}

			return 0;
		}
	}
}
