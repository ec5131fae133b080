/*
 * Describes the coverage marker for one source line. A caller fills in the public counts, timings,
 * color settings and test lists, and the marker derives its display color, secondary color and
 * tooltip text from them the first time each is read. Color, SecondaryColor and ToolTip each cache
 * their result in a private field while that field is null, so later changes to the inputs are not
 * reflected unless the property is assigned. SecondaryColor reads Color, and the tooltip builder
 * chains small helpers that append exception, timing and out-of-date lines.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core;

namespace nCrunch.Client.Model
{
    public class CoverageMarker
    {
        public int NumberOfCurrentFailingTests;
        public int NumberOfOutOfDateFailingTests;
        public int NumberOfCurrentPassingTests;
        public int NumberOfOutOfDatePassingTests;

        public uint AverageExecutionTimeInMilliseconds;
        public uint TotalExecutionTimeInMilliseconds;
        public uint MaxExecutionTimeInMilliseconds;
        /// <summary>
        /// This time is passed with Color to the secondary color calculator, while the other three
        /// times only appear in the tooltip text.
        /// </summary>
        public uint RelevantExecutionTimeInMilliseconds;

        public LightweightColor MarkerColorFailingCoverage;
        public LightweightColor MarkerColorPassingCoverage;
        public LightweightColor MarkerColorNoCoverage;

        public SecondaryMarkerColorCalculator SecondaryColorCalculator;
        public bool IncludeExecutionTimes;

        private LightweightColor _color;
        private LightweightColor _secondaryColor;

        public int LineNumber;
        public FilePath DocumentFilePath;

        public IList<UITest> CoveringTests;
        public IList<UITest> EnteringTests;
        public IList<InlineException> CoveringExceptions;

        private string _toolTip;

        /// <summary>
        /// The color is computed once on first read, and assigning null makes the next read
        /// recompute it.
        /// </summary>
        public LightweightColor Color
        {
            get
            {
                if (_color == null)
                    _color = calculateMarkerColor();

                return _color;
            }
            set { _color = value; }
        }

        /// <summary>
        /// The color is chosen by priority, and the first match wins: current failures, then
        /// out-of-date failures (faded), then out-of-date passes (faded), then current passes, else
        /// no coverage. For example, 0 current failing, 0 out-of-date failing, 1 out-of-date
        /// passing and 4 current passing give the faded passing color.
        /// </summary>
        private LightweightColor calculateMarkerColor()
        {
	        if (NumberOfCurrentFailingTests > 0)
		        return MarkerColorFailingCoverage;

	        if (NumberOfOutOfDateFailingTests > 0)
		        return MarkerColorFailingCoverage.Fade();

	        if (NumberOfOutOfDatePassingTests > 0)
                return MarkerColorPassingCoverage.Fade();

            if (NumberOfCurrentPassingTests > 0)
				return MarkerColorPassingCoverage;

            return MarkerColorNoCoverage;
        }

        public LightweightColor SecondaryColor
        {
            get
            {
                // This stays null while no calculator is set. Otherwise it is computed once from
                // the primary color and RelevantExecutionTimeInMilliseconds, which also forces
                // Color to be calculated.
                if (_secondaryColor == null && SecondaryColorCalculator != null)
                    _secondaryColor = SecondaryColorCalculator.CalculateSecondaryMarkerColor(Color, RelevantExecutionTimeInMilliseconds);

                return _secondaryColor;
            }
            set { _secondaryColor = value; }
        }

        public IList<UITest> GetRelevantTests()
        {
            // Entering tests take precedence over covering tests when any exist. Sorting
            // descending on a bool puts tests that have run and failed first, then orders each
            // group by display name, and the result is a separate array.
            var relevantTests = EnteringTests.Count > 0 ? EnteringTests : CoveringTests;
            return relevantTests.OrderByDescending(t => t.HasRun && t.ExecutionOutput.IsFail).ThenBy(t => t.FriendlyDisplayName).ToArray();
        }

        public string ToolTip
        {
            get
            {
                if (_toolTip == null)
                    _toolTip = getCoverageComment() + string.Empty;

                return _toolTip;
            }
            set { _toolTip = value; }
        }

        private string getCoverageComment()
        {
            // Each tooltip line is a C#-style comment ending in CRLF. With no covering tests the
            // text is this single line, with no timing or details line.
            if (!CoveringTests.Any())
                return "// No tests have covered this instruction.\r\n";

            if (CoveringExceptions.Any())
            {
                // Only the first exception is quoted, and the rest are summarised by count; for
                // example, three exceptions give "... and 2 other exceptions ...".
                var coveringException = CoveringExceptions.First();

				var finalSentence = getFinalCatchBlockSentence(coveringException);

				var message = trimLongExceptionMessages(coveringException.Message);

                var text = string.Format("// throw (\"{0}\"); {1}\r\n", message, finalSentence);
                if (CoveringExceptions.Count > 1)
                {
                    var extraExceptionCount = CoveringExceptions.Count - 1;
                    text += string.Format("// ... and {0} other exception{1} ...\r\n", extraExceptionCount,
                        extraExceptionCount > 1 ? "s" : string.Empty);
                }

                if (IncludeExecutionTimes)
                    text = addExecutionTimesToentenceV1(text);

                return addCustomCommentsIfAvailable(text);
            }

            string sentence = null;

            // The order of the checks matters: all passing, then at least one passing (mixed),
            // then all failing. If no test passes and some test is neither pass nor fail, no
            // branch matches and the method returns null.
            if (CoveringTests.All(t => t.ExecutionOutput.IsPass))
            {
                sentence = string.Format("// This instruction is run exclusively by {0} passing test{1}.\r\n",
                    CoveringTests.Count, CoveringTests.Count > 1 ? "s" : string.Empty);
            }
            else if (CoveringTests.Any(t => t.ExecutionOutput.IsPass))
            {
                // In the mixed case, tests that are neither pass nor fail are not counted in
                // either number.
                var numberOfPassingTests = CoveringTests.Count(t => t.ExecutionOutput.IsPass);
                var numberOfFailingTests = CoveringTests.Count(t => t.ExecutionOutput.IsFail);

                sentence = string.Format("// This instruction was run by {0} passing test{1}, and {2} failing test{3}.\r\n",
                    numberOfPassingTests, numberOfPassingTests > 1 ? "s" : string.Empty,
                    numberOfFailingTests, numberOfFailingTests > 1 ? "s" : string.Empty);
            }
            else if (CoveringTests.All(t => t.ExecutionOutput.IsFail))
            {
                var numberOfFailingTests = CoveringTests.Count(t => t.ExecutionOutput.IsFail);

                sentence = string.Format("// This instruction is run exclusively by {0} failing test{1}.\r\n",
                    numberOfFailingTests, numberOfFailingTests > 1 ? "s" : string.Empty);
            }

            if (sentence != null)
            {
                if (IncludeExecutionTimes)
                    sentence = addExecutionTimesToentenceV1(sentence);

                return addCustomCommentsIfAvailable(sentence);
            }

            return sentence;
        }

        private string addExecutionTimesToentenceV1(string sentence)
        {
            // For one covering test the total time is the only figure. Otherwise average, total
            // and maximum are listed in that order on one line.
            if (CoveringTests.Count == 1)
            {
                sentence = sentence + "// It took " + getExecutionTimeString(TotalExecutionTimeInMilliseconds);
            }
            else
            {
                sentence = string.Concat(sentence,
                    "// It took ", getExecutionTimeString(AverageExecutionTimeInMilliseconds),
                    " to execute, on average. Total execution time is ", getExecutionTimeString(TotalExecutionTimeInMilliseconds),
                    ", maximum is ", getExecutionTimeString(MaxExecutionTimeInMilliseconds));
            }
            return sentence;
        }

        private string getExecutionTimeString(uint execTime)
        {
            // The value is widened to long to use the FormatAsSeparatedString extension, and the
            // unit suffix is always milliseconds.
            return ((long)execTime).FormatAsSeparatedString() + "ms";
        }

        private string addCustomCommentsIfAvailable(string sentence)
        {
            // This runs after the timing text, so the click-for-details line comes last whenever
            // any covering test is out of date.
            if (CoveringTests.Any(t => t.IsOutOfDate.Value))
                sentence += "//       * Click for details\r\n";
            return sentence;
        }

        private string trimLongExceptionMessages(string message)
        {
            // A message over 1000 characters keeps only its first 1000, so a 1500-character
            // message loses its last 500.
            if (message.Length > 1000)
                return message.Substring(0, 1000);
            return message;
        }

		private string getFinalCatchBlockSentence(InlineException exception)
		{
			// Level 0 adds two lines naming the test that threw. Any other level is written as a
			// count of catch-block rethrows on the throw line; for example, level 2 reads "2 catch
			// blocks rethrows that have been executed by test X".
			return exception.Level == 0
				? "\r\n// nCrunch has captured the initial exception that was thrown from the test method.\r\n" + string.Format("// It was executed by test {0}", exception.Test.TestName.ShortTestName)
				: exception.Level + string.Format(" catch block{0} rethrows that have been executed by test {1}", exception.Level > 1 ? "s" : string.Empty, exception.Test.TestName.ShortTestName);
		}
    }
}
