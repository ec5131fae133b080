/*
 * Expands %NAME% references in a string to the values of process environment variables and copies
 * all other characters unchanged; a reference to an unset variable becomes empty.
 */
namespace nCrunch.TestExecution.Frameworks.MSTest
{
	using System;
	using System.Text;

	public static class EnvironmentVariableResolver
	{
		public static string ResolveEnvironmentVariables(string str)
		{
			var output = new StringBuilder();
			var pending = false;
			var start = 0;

			for (var lp = 0; lp < str.Length; lp++)
			{
				if (str[lp] == '%')
				{
					if (pending)
					{
						pending = false;
						// The substring starts at the opening %, which TrimStart removes; for
						// example, "a%X%b" with X unset gives "ab".
						output.Append(resolveEnvironmentVariable(str.Substring(start, lp - start).TrimStart(new [] {'%'})));
					}
					else
					{
						pending = true;
						start = lp;
					}
				}
				else if (!pending)
					output.Append(str[lp]);
			}

			// An unclosed % and everything after it are kept literally.
			if (pending)
				output.Append(str.Substring(start));

			return output.ToString();
		}

		private static string resolveEnvironmentVariable(string str)
		{
			var value = Environment.GetEnvironmentVariable(str);
			return value ?? string.Empty;
		}
	}
}
