/*
 * Turns an exception into readable text. ReflectionTypeLoadException gets special handling,
 * because its plain text omits the per-type loader failures.
 */
using System;
using System.Linq;
using System.Reflection;

namespace nCrunch.Common
{
	public static class ExceptionTextExtractor
	{
		public static string ExtractTextFromException(Exception ex)
		{
			var typeLoadEx = ex as ReflectionTypeLoadException;
			if (typeLoadEx == null)
				return ex.ToString();

			// Either array may be null and is shown as "(null)"; loader exceptions are separated
			// by blank lines.
			return "A ReflectionTypeLoadException was thrown on types: " +
				   (typeLoadEx.Types == null ? "(null)" : Join(typeLoadEx.Types, ", ")) + "\r\n" +
				   "Exception messages: " +
				   (typeLoadEx.LoaderExceptions == null ? "(null)" : Join(typeLoadEx.LoaderExceptions, "\r\n\r\n"));
		}

		public static string Join<T>(System.Collections.Generic.IEnumerable<T> values, string seperator)
		{
			// Null elements are skipped, which matters because Types holds null entries for types
			// that failed to load.
			return string.Join(seperator, values.Where(v => v != null).Select(v => v.ToString()).ToArray());
		}
	}
}
