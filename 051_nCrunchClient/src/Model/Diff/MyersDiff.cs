using System;
using System.Collections.Generic;

namespace nCrunch.Client.Model.Diff
{
	/// <summary>
	/// Finds the shortest edit script turning list A into list B with Myers' linear-space algorithm:
	/// the middle snake of each range splits it in two until a range needs at most one edit. The
	/// matched runs found this way become the edits between them: a gap in both lists is a Change
	/// (for the shorter gap), the rest of a gap a Delete or an Insert. Positions are zero-based.
	/// </summary>
	public sealed class MyersDiff<T> where T : IComparable<T>
	{
		public MyersDiff(IList<T> listA, IList<T> listB)
		{
			a = new SubArray<T>(listA);
			b = new SubArray<T>(listB);
			forward = new DiagonalVector(a.Length, b.Length);
			reverse = new DiagonalVector(a.Length, b.Length);
		}

		public EditScript Execute()
		{
			var matches = new List<Edit>();
			findMatches(a, b, matches);

			var matchedLength = 0;
			foreach (var match in matches)
				matchedLength += match.Length;

			var totalLength = a.Length + b.Length;
			var script = new EditScript(totalLength == 0 ? 1.0 : 2.0 * matchedLength / totalLength);

			var positionA = 0;
			var positionB = 0;
			matches.Add(new Edit(EditType.None, a.Length, b.Length, 0));

			foreach (var match in matches)
			{
				var gapA = match.StartA - positionA;
				var gapB = match.StartB - positionB;
				var changed = Math.Min(gapA, gapB);

				if (changed > 0)
					script.Add(new Edit(EditType.Change, positionA, positionB, changed));

				if (gapA > changed)
					script.Add(new Edit(EditType.Delete, positionA + changed, positionB + changed, gapA - changed));
				else if (gapB > changed)
					script.Add(new Edit(EditType.Insert, positionA + changed, positionB + changed, gapB - changed));

				positionA = match.StartA + match.Length;
				positionB = match.StartB + match.Length;
			}

			return script;
		}

		/// <summary>
		/// Adds the matched runs of the two ranges, in order, as absolute positions.
		/// </summary>
		private void findMatches(SubArray<T> rangeA, SubArray<T> rangeB, List<Edit> matches)
		{
			if (rangeA.Length == 0 || rangeB.Length == 0)
				return;

			int startX, startY, endX, endY;
			var editCount = findMiddleSnake(rangeA, rangeB, out startX, out startY, out endX, out endY);

			if (editCount > 1)
			{
				findMatches(new SubArray<T>(rangeA, 1, startX), new SubArray<T>(rangeB, 1, startY), matches);
				addMatch(matches, rangeA.Offset + startX, rangeB.Offset + startY, endX - startX);
				findMatches(new SubArray<T>(rangeA, endX + 1, rangeA.Length - endX), new SubArray<T>(rangeB, endY + 1, rangeB.Length - endY), matches);
				return;
			}

			// No edit or a single insert or delete: the common prefix, the one item only one
			// range has, then the rest.
			var prefix = 0;
			while (prefix < rangeA.Length && prefix < rangeB.Length && rangeA[prefix + 1].CompareTo(rangeB[prefix + 1]) == 0)
				prefix++;

			addMatch(matches, rangeA.Offset, rangeB.Offset, prefix);

			if (rangeA.Length > rangeB.Length)
				addMatch(matches, rangeA.Offset + prefix + 1, rangeB.Offset + prefix, rangeB.Length - prefix);
			else if (rangeB.Length > rangeA.Length)
				addMatch(matches, rangeA.Offset + prefix, rangeB.Offset + prefix + 1, rangeA.Length - prefix);
		}

		private static void addMatch(List<Edit> matches, int startA, int startB, int length)
		{
			if (length > 0)
				matches.Add(new Edit(EditType.None, startA, startB, length));
		}

		/// <summary>
		/// Returns the number of edits of the shortest script for the ranges, and the snake in its
		/// middle as positions within the ranges (from start to end, both zero-based).
		/// </summary>
		private int findMiddleSnake(SubArray<T> rangeA, SubArray<T> rangeB, out int startX, out int startY, out int endX, out int endY)
		{
			var n = rangeA.Length;
			var m = rangeB.Length;
			var delta = n - m;
			var deltaIsOdd = (delta & 1) != 0;

			forward[1] = 0;
			reverse[1] = 0;

			for (var d = 0; d <= (n + m + 1) / 2; d++)
			{
				for (var k = -d; k <= d; k += 2)
				{
					var x = k == -d || (k != d && forward[k - 1] < forward[k + 1]) ? forward[k + 1] : forward[k - 1] + 1;
					var y = x - k;
					var snakeStartX = x;
					var snakeStartY = y;

					while (x < n && y < m && rangeA[x + 1].CompareTo(rangeB[y + 1]) == 0)
					{
						x++;
						y++;
					}

					forward[k] = x;

					if (deltaIsOdd && delta - k >= -(d - 1) && delta - k <= d - 1 && forward[k] + reverse[delta - k] >= n)
					{
						startX = snakeStartX;
						startY = snakeStartY;
						endX = x;
						endY = y;
						return 2 * d - 1;
					}
				}

				for (var k = -d; k <= d; k += 2)
				{
					// Here x and y count from the ends of the ranges.
					var x = k == -d || (k != d && reverse[k - 1] < reverse[k + 1]) ? reverse[k + 1] : reverse[k - 1] + 1;
					var y = x - k;
					var snakeStartX = x;
					var snakeStartY = y;

					while (x < n && y < m && rangeA[n - x].CompareTo(rangeB[m - y]) == 0)
					{
						x++;
						y++;
					}

					reverse[k] = x;

					if (!deltaIsOdd && delta - k >= -d && delta - k <= d && reverse[k] + forward[delta - k] >= n)
					{
						startX = n - x;
						startY = m - y;
						endX = n - snakeStartX;
						endY = m - snakeStartY;
						return 2 * d;
					}
				}
			}

			throw new InvalidOperationException("No middle snake was found.");
		}

		private readonly SubArray<T> a;
		private readonly SubArray<T> b;
		private readonly DiagonalVector forward;
		private readonly DiagonalVector reverse;
	}
}
