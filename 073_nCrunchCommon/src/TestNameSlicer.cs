using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Common
{
    /// <summary>
    /// A series of nasty Hacks to get around the fact that TestIds are serialized as a single string. This class slices the string up, with the expectation that it will be put back together later with the '.' out
    /// </summary>
    public static class TestNameSlicer
    {
        /// <summary>
        /// Splits on '.' only outside quotes and parentheses, so dots in arguments stay within
        /// their section; a backslash escapes the next character, and a doubled backslash escapes
        /// nothing.
        /// </summary>
        public static string[] SliceTestNameIntoSections(string testId)
        {
            var escaped = false;
            var inArgSection = false;
            var insideSpeech = false;
            var currentSection = new List<string>();
            var currentWord = string.Empty;
            for (var i = 0; i < testId.Length; i++)
            {
                if (testId[i] == '\\')
                    escaped = !escaped;
                else
                {
                    if (!escaped)
                    {
                        if (testId[i] == '\"')
                            insideSpeech = !insideSpeech;
                        else if (!insideSpeech)
                        {
                            if (testId[i] == ')')
                                inArgSection = false;
                            else if (testId[i] == '(')
                                inArgSection = true;
                            else if (!inArgSection && testId[i] == '.')
                            {
                                currentSection.Add(currentWord);
                                currentWord = string.Empty;
                                // The separating '.' is dropped, not added to any section.
                                continue; // Dis is naughty
                            }
                        }
                    }

                    // Any character other than a backslash ends an escape.
                    escaped = false;
                }

                currentWord += testId[i].ToString();
            }
            if (currentWord != string.Empty)
                currentSection.Add(currentWord);

            return currentSection.ToArray();
        }
    }
}
