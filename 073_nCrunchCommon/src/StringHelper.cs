/*
 * Builds small pieces of message text and splits command-like strings into arguments while
 * respecting quotes.
 */
using System.Collections.Generic;
using System.Text;

namespace nCrunch.Common
{
    public static class StringHelper
    {
        public static string GetSeperatingVerb(bool isPlural)
        {
            // Joined after a singular noun, the plural form adds the s, so "test" +
            // GetSeperatingVerb(true) gives "tests are ".
            return isPlural ? "s are " : " is ";
        }

        public static string GetPastTenseSeperatingVerb(bool isPlural)
        {
            return isPlural ? "s were " : " was ";
        }

        /// <summary>
        /// Splits a string into words
        /// </summary>
        public static string[] SplitStringConsideringQuotes(string str)
        {
            var args = new List<string>();
            var currentArg = new StringBuilder();
            var isEncapsulatedByQuote = false;
            for(var i = 0; i < str.Length; i++)
            {
                // Quote characters toggle quoting and are dropped, and spaces outside quotes
                // separate arguments. Runs of spaces add no empty entries, so `run  "a b"` gives
                // "run" and "a b".
                if(str[i] == '\"')
                    isEncapsulatedByQuote = !isEncapsulatedByQuote;
                else if(str[i] == ' ' && !isEncapsulatedByQuote)
                {
                    if (currentArg.Length > 0)
                        args.Add(currentArg.ToString());
                    currentArg.Length = 0;
                }
                else
                {
                    currentArg.Append(str[i]);
                }
            }

            if (currentArg.Length > 0)
                args.Add(currentArg.ToString());

            return args.ToArray();
        }
    }
}
