/*
 * Turns a CoverageMarker into the prefix, message, suffix, prefix colour and tooltip type used to
 * show it. The constructor picks one layout in priority order: exceptions, then entering tests,
 * then no covering tests, then a plain coverage tooltip. Last, it trims one trailing CRLF from the
 * message.
 */
using System.Linq;
using System.Text;
using nCrunch.Common;
using nCrunch.Core;

namespace nCrunch.Client.Model.CodeCoverage.UI
{
	public class MarkerToolTipSpecification
	{
		public MarkerToolTipSpecification(CoverageMarker marker)
		{
			MarkerFields = marker.Fields;
			IncludeExecutionTimes = marker.IncludeExecutionTimes;

			if (marker.CoveringExceptions != null && marker.CoveringExceptions.Length > 0)
				configureExceptionToolTip(marker.CoveringExceptions);
			else if (marker.EnteringTests != null && marker.EnteringTests.Length > 0)
				configureEntryPointToolTip(marker.EnteringTests);
			else if (marker.Fields.TotalCoveringTests == 0)
				configureNoCoverageToolTip();
			else
				configureCoverageToolTip();

			// Removes a single trailing CRLF, such as the one AppendLine leaves after the last
			// listed test name.
			if (Message != null && Message.EndsWith("\r\n"))
				Message = Message.Substring(0, Message.Length - 2);
		}

		private void configureExceptionToolTip(InlineException[] coveringExceptions)
		{
			// Only the first exception's text is shown. Any others are counted in an extra suffix
			// line; for example, three exceptions add a line counting 2 more.
			var topException = coveringExceptions[0];
			var cleanException = new CleanExceptionMessage(topException.Message, topException.Level);

			PrefixColor = LightweightColor.Colors.BlendedRed;
			Prefix = cleanException.Prefix;
			Message = cleanException.Message;
			Suffix = cleanException.Suffix;

			if (coveringExceptions.Length > 1)
				Suffix += "\r\n+ " + (coveringExceptions.Length - 1) + (" more exception").PluraliseWhere(coveringExceptions.Length > 2);

			ToolTipType = MarkerToolTipType.Message;
			// Times are shown only if enabled and some execution time was recorded.
			IncludeExecutionTimes = IncludeExecutionTimes && MarkerFields.TotalExecutionTimeInMilliseconds > 0;
		}

		private void configureEntryPointToolTip(SimplifiedTest[] enteringTests)
		{
			ToolTipType = MarkerToolTipType.Message;
			IncludeExecutionTimes = IncludeExecutionTimes && MarkerFields.TotalExecutionTimeInMilliseconds > 0;
			Suffix = "";
			PrefixColor = LightweightColor.Colors.Black;

			// Mixed ignored and other tests give only a count. More than five ignored-only tests
			// also give only a count. Otherwise a prefix ending in a colon is followed by one
			// display name per line.
			var ignoredCount = enteringTests.Count(t => t.IsIgnored);
			var nonIgnoredCount = enteringTests.Length - ignoredCount;

			if (ignoredCount > 0 && nonIgnoredCount > 0)
			{
				Prefix = ignoredCount + (" ignored test").PluraliseWhere(ignoredCount > 1) + " and " + nonIgnoredCount + (" other test").PluraliseWhere(nonIgnoredCount > 1) + " start on this line";
				Message = "";
			}
			else if (ignoredCount > 5 && nonIgnoredCount == 0)
			{
				Prefix = ignoredCount + (" ignored test").PluraliseWhere(ignoredCount > 1) + " start on this line";
				Message = "";
			}
			else
			{
				StringBuilder messageBuilder;
				if (ignoredCount > 0 && nonIgnoredCount == 0)
				{
					if (ignoredCount == 1)
						Prefix = "Ignored test starts on this line:";
					else
						Prefix = ignoredCount + (" ignored test").PluraliseWhere(ignoredCount > 1) + " start on this line:";
				}
				else if (enteringTests.Length == 1)
				{
					Prefix = "Test starts on this line:";
				}
				else
				{
					// Above five tests the names are left out and the prefix has no colon.
					if (enteringTests.Length > 5)
					{
						Prefix = enteringTests.Length + (" test").PluraliseWhere(enteringTests.Length > 1) + " start on this line";
						Message = "";
						return;
					}

					Prefix = enteringTests.Length + (" test").PluraliseWhere(enteringTests.Length > 1) + " start on this line:";
				}

				messageBuilder = new StringBuilder();
				foreach (var testData in enteringTests)
					messageBuilder.AppendLine(testData.DisplayName.ToString());

				Message = messageBuilder.ToString();
			}
		}

		private void configureCoverageToolTip()
		{
			ToolTipType = MarkerToolTipType.Coverage;
		}

		private void configureNoCoverageToolTip()
		{
			ToolTipType = MarkerToolTipType.Message;
			// Clears the text parts and hides times, since no test covers the line.
			Suffix = Message = "";
			Prefix = "No covering tests";
			PrefixColor = LightweightColor.Colors.Black;
			IncludeExecutionTimes = false;
		}

		public bool IncludeExecutionTimes { get; private set; }

		public string Prefix { get; private set; }

		public string Message { get; private set; }

		public string Suffix { get; private set; }

		public LightweightColor PrefixColor { get; private set; }

		public MarkerToolTipType ToolTipType { get; private set; }

		public CoverageMarkerFields MarkerFields { get; private set; }
	}
}
