/*
 * Splits a raw test exception message into display parts. Prefix is a one-word label cut off at ':
 * ', Message is the rest, and Suffix tells how many levels deeper the exception was thrown. Known
 * framework prefixes are stripped first, and an assertion message with no label gets "Assertion
 * failure". Prefix is cut to one line and Message to twenty lines, each also limited to 10000
 * characters.
 */
using System.Text;
using nCrunch.Common;
using System.Text.RegularExpressions;

namespace nCrunch.Client.Model.CodeCoverage.UI
{
    public class CleanExceptionMessage
    {
        /// <summary>
        /// These are used as regex patterns, so "Xunit.Sdk.*: " removes everything from "Xunit" up
        /// to the last ": " on that line, wherever it occurs in the message.
        /// </summary>
        private static readonly string[] _popularUselessFrameworkPrefixes =
        {
            "SetUp : ",

            "TearDown : ",

            "Xunit.Sdk.*: ",

            "Microsoft.VisualStudio.TestTools.UnitTesting.AssertFailedException: "
        };

        public CleanExceptionMessage(string exceptionMessage, int exceptionLevel)
        {
            var messageText = exceptionMessage;

            foreach (var useless in _popularUselessFrameworkPrefixes)
                messageText = Regex.Replace(messageText, useless, "");

            var prefixText = messageText.GetAllTextBeforeSubstring(": ");

            // No split is made when no ": " is found (the prefix is the whole text), when the
            // prefix spans lines or has inner spaces, or when the text starts with "  Expected: ".
            // Example: "InvalidOperationException: bad" gives Prefix "InvalidOperationException"
            // and Message "bad".
            if (prefixText.Length == messageText.Length ||
                prefixText.Contains("\n") ||
                messageText.StartsWith("  Expected: ") ||
                prefixText.Trim().Contains(" "))
            {
                prefixText = "";
            }
            else
            {
                messageText = messageText.Substring(prefixText.Length + 2);
                prefixText = prefixText.Trim();
            }

            // Tests the original message, so a framework prefix that was stripped still marks the
            // message as an assertion.
            if (isAssertionFailure(exceptionMessage) && prefixText.IsEmptyOrNull())
                prefixText = "Assertion failure";

            // Level 0 means the exception was thrown in this frame; otherwise the level count is
            // shown, with "level" pluralised when the count is above 1.
            if (exceptionLevel == 0)
                Suffix = "(thrown here)";
            else
                Suffix = "(thrown " + exceptionLevel + " level".PluraliseWhere(exceptionLevel > 1) + " deeper)";

            Prefix = limitString(prefixText, 10000, 1);
            Message = limitString(messageText, 10000, 20);
        }

        private static bool isAssertionFailure(string exceptionMessage)
        {
            return exceptionMessage.StartsWith("  Expected: ") ||
                   exceptionMessage.StartsWith("Xunit.Sdk.") ||
                   Regex.IsMatch(exceptionMessage, @"^Expected \w+ (not |)to be ") ||
                   exceptionMessage.StartsWith("Microsoft.VisualStudio.TestTools.UnitTesting.AssertFailedException: ");
        }

        /// <summary>
        /// Cuts the text to maxLines lines plus a "..." line, then to maxChars characters plus "
        /// ...". The character limit applies to the text after the line cut.
        /// </summary>
        private string limitString(string str, int maxChars, int maxLines)
        {
            var lines = str.SplitByLineEndings();

            if (lines.Length > maxLines)
            {
                var lineBuilder = new StringBuilder();

                for (var i = 0; i < maxLines; i++)
                    lineBuilder.AppendLine(lines[i]);

                lineBuilder.Append("...");

                str = lineBuilder.ToString();
            }

            if (str.Length > maxChars)
                return str.Substring(0, maxChars) + " ...";

            return str;
        }

        public string Message { get; private set; }
        public string Prefix { get; private set; }
        public string Suffix { get; private set; }
	}
}
