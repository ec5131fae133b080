/*
 * Turns exception text into a message plus an ordered list of stack entries, keeping the raw text
 * beside them. Parse runs parseExceptionFromString once with the wording for the current UI
 * culture. When that culture's language is not English, it runs again with English wording into
 * the same list. Each pass takes the message from parseMessage and the frame lines from
 * getStackLinesInCorrectSequence, then splits each line into member name, file and line number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.TestExecution
{
    [Serializable]
    public class ParsedException
    {
        private readonly ExceptionStackEntry[] _stackEntries;
        private readonly string _unparsedExceptionString;

        private ParsedException()
        {
        }

        public static ParsedException Parse(string exceptionString, TestName testName)
        {
            var entries = new List<ExceptionStackEntry>();
            var wording = ExceptionWordingFactory.CreateUsingCurrentUICulture();
            parseExceptionFromString(exceptionString, testName, wording, entries);

            // The second pass appends its own entries after the first pass's, with its stack
            // numbering restarting at 0.
            if (!CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("en", StringComparison.OrdinalIgnoreCase))
            {
                parseExceptionFromString(exceptionString, testName, ExceptionWording.English, entries);
            }

            return new ParsedException(exceptionString, entries.ToArray());
        }

        private static void parseExceptionFromString(string exceptionString, TestName testName, ExceptionWording wording, List<ExceptionStackEntry> entries)
        {
            var atString = wording.AtString;
            var stackNumber = -1;
            var projectStackNumber = -1;
            // Frame lines start with three spaces, the at-word and a space, so this is the prefix
            // length to cut; with an at-word of "at" it is 2 + 4 = 6.
            var messageTextLength = atString.Length + 4;
            var message = parseMessage(exceptionString, atString);
            // parseMessage already strips carriage returns itself; removing them here means lines
            // split on '\n' carry no trailing '\r'.
            exceptionString = exceptionString.Replace("\r", string.Empty);

            foreach (var stackLine in getStackLinesInCorrectSequence(atString, exceptionString))
            {
                var text = stackLine.Substring(messageTextLength);
                var inIndex = text.IndexOf(wording.InString);
                FilePath file = null;
                var lineNumber = 0;

                // Only a positive index counts; an in-word at position 0 or missing leaves the
                // whole text as the member name.
                if (inIndex > 0)
                {
                    var textPart = text.TrimEnd('\r');
                    // The text after the in-word has the line-word turned into '|' and is split,
                    // giving file path and line text when the line-word occurs exactly once.
                    var fileAndLineParts = textPart.Substring(inIndex + wording.InString.Length, textPart.Length - inIndex - wording.InString.Length).Replace(wording.LineString, "|").Split('|');
                    int lineNumberToProcess;

                    // The line text may end in a culture-specific suffix, which getLineNumber
                    // strips first; if parsing fails, file stays null and the line stays 0.
                    if (fileAndLineParts.Length == 2 && fileAndLineParts[1] != null && int.TryParse(getLineNumber(fileAndLineParts[1], wording.LineSuffix), out lineNumberToProcess))
                    {
                        // An invalid path leaves file null while the parsed line number is still
                        // kept.
                        try
                        {
                            file = FilePath.FromAbsolutePath(fileAndLineParts[0]);
                        }
                        catch
                        {
                        }

                        lineNumber = lineNumberToProcess;
                    }
                }
                else
                {
                    // Longer than text, so the Math.Min below takes all of text as the member
                    // name.
                    inIndex = stackLine.Length;
                }

                var memberName = text.Substring(0, Math.Min(inIndex, text.Length));

                // stackNumber counts every frame from 0; projectStackNumber counts only frames
                // with a file and is reported as -1 for frames without one.
                stackNumber++;
                if (file != null)
                    projectStackNumber++;

                var entry = new ExceptionStackEntry(message, file, memberName, lineNumber, stackNumber, file == null ? -1 : projectStackNumber, testName);

                entries.Add(entry);
            }
        }

        /// <summary>
        /// Collects frame lines into groups and starts a new group at each line that begins with
        /// exactly two dashes; lines starting with three dashes and all other non-frame lines are
        /// dropped.
        /// </summary>
        private static string[] getStackLinesInCorrectSequence(string atString, string exceptionString)
        {
            IList<List<string>> lineGroups = new List<List<string>>();
            List<string> currentStackLines = new List<string>();
            lineGroups.Add(currentStackLines);

            var lines = exceptionString.Split('\n');

            foreach (var line in lines)
            {
                if (line.StartsWith("   " + atString + " "))
                {
                    currentStackLines.Add(line);
                }
                else if (line.StartsWith("--") && !line.StartsWith("---"))
                {
                    currentStackLines = new List<string>();
                    lineGroups.Add(currentStackLines);
                }
            }

            // Groups are emitted last first, keeping the order inside each; lines A, B, a "--"
            // line, then C come out as C, A, B.
            return lineGroups.Reverse().SelectMany(l => l).ToArray();
        }

        private static string getLineNumber(string line, string lineSuffix)
        {
            if (line.EndsWith(lineSuffix))
            {
                return line.Substring(0, line.Length - lineSuffix.Length);
            }
            else
            {
                return line;
            }
        }

        /// <summary>
        /// The message is the text before the first newline followed by three spaces and the
        /// at-word, or else the first line, or else the whole string.
        /// </summary>
        private static string parseMessage(string exceptionString, string atString)
        {
            exceptionString = exceptionString.Replace("\r", string.Empty);
            var atIndex = exceptionString.IndexOf("\n   " + atString);
            string message;

            if (atIndex >= 0)
            {
                message = exceptionString.Substring(0, atIndex);                
            }
            else
            {
                var lineBreakIndex = exceptionString.IndexOf('\n');

                if (lineBreakIndex >= 0)
                {
                    message = exceptionString.Substring(0, lineBreakIndex);
                }
                else
                {
                    message = exceptionString;
                }
            }

            // Line breaks are restored as "\r\n", since carriage returns were removed above.
            return message.Replace("\n", "\r\n");
        }

        public ParsedException(string unparsedExceptionString, params ExceptionStackEntry[] stackEntries)
        {
            _stackEntries = stackEntries;
            _unparsedExceptionString = unparsedExceptionString;
        }

        public ExceptionStackEntry[] StackEntries
        {
            get { return _stackEntries; }
        }

        public string UnparsedExceptionString
        {
            get { return _unparsedExceptionString; }
        }
    }
}
