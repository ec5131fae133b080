/*
 * Captures the XML that NUnit returns from exploration and reads its first testcasecount attribute
 * as a number.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.Logging;

namespace nCrunch.Module.NUnit3.Integration
{
	public class NUnit3LoadingEventHandler : INUnit3CallbackHandler
	{
		/// <summary>
		/// Stays null until a callback carries a parseable testcasecount value. A later callback
		/// without one keeps the earlier count.
		/// </summary>
		public int? TestCaseCount { get; private set; }
		public string ExplorationOutputXml { get; private set; }

		public void RaiseCallbackEvent(string eventArgument)
		{
			extractTestCaseCountFromNUnitOutputXml(eventArgument);
		}

		public string GetCallbackResult()
		{
			return null;
		}

		private void extractTestCaseCountFromNUnitOutputXml(string explorationOutputXml)
		{
			LoggingHelper.LogDetailedLine(explorationOutputXml);
			ExplorationOutputXml = explorationOutputXml;

			var numberOfTestCasesXml = explorationOutputXml.GetAllTextAfterSubstringUntilSubstring(" testcasecount=\"", "\"");
			// A result as long as the whole input, or an empty one, is treated as a missing or
			// blank attribute, and the count stays unchanged.
			if (numberOfTestCasesXml.Length == explorationOutputXml.Length || numberOfTestCasesXml.Length == 0)
				return;

			if (Int32.TryParse(numberOfTestCasesXml, out var numberOfTestCases))
				TestCaseCount = numberOfTestCases;
		}
	}
}
