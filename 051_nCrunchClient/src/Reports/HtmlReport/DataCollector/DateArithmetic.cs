/*
 * Returns the later or earlier of two DateTime values, comparing ticks only and ignoring Kind; on
 * a tie the second argument is returned.
 */
using System;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector
{
	public class DateArithmetic
	{
		public static DateTime Max(DateTime date1, DateTime date2)
		{
			if (date1 > date2)
				return date1;

			return date2;
		}


		public static DateTime Min(DateTime date1, DateTime date2)
		{
			if (date1 < date2)
				return date1;

			return date2;
		}
	}
}
