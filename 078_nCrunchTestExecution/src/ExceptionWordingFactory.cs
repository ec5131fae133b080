/*
 * Chooses localized stack-trace wording, meaning the word before a frame and the "in file:line"
 * format, from the current UI culture's two-letter language code. A case-insensitive lookup in a
 * fixed table is used. Any language not in the table, including the invariant culture's "iv",
 * falls back to the English wording.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace nCrunch.TestExecution
{
    public static class ExceptionWordingFactory
    {
        /// <summary>
        /// Each entry holds the frame prefix word and a line format with {0} for the file and {1}
        /// for the line number. The keys match case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, ExceptionWords> CultureMap = new Dictionary<string, ExceptionWords>(StringComparer.OrdinalIgnoreCase)
        {
            {"en", new ExceptionWords("at", "in {0}:line {1}")},
            {"de", new ExceptionWords("bei", "in {0}:Zeile {1}")},
            {"fr", new ExceptionWords("à", "dans {0}:ligne {1}")},
            {"es", new ExceptionWords("en", "en {0}:línea {1}")},
            {"it", new ExceptionWords("in", "in {0}:riga {1}")},
            {"pt", new ExceptionWords("em", "em {0}:linha {1}")},
            {"nl", new ExceptionWords("op", "in {0}:regel {1}")},
            {"ru", new ExceptionWords("в", "в {0}:строка {1}")},
            {"pl", new ExceptionWords("w", "w {0}:linia {1}")},
            {"sv", new ExceptionWords("vid", "vid {0}:rad {1}")},
            {"zh", new ExceptionWords("在", "在 {0}：行 {1}")},
            {"hi", new ExceptionWords("में", "{0} में पंक्ति: {1}")},
            {"ar", new ExceptionWords("في", "في {0}: السطر {1}")},
            {"bn", new ExceptionWords("এ", "{0} লাইনে: {1}")},
            {"ja", new ExceptionWords("で", "{0}：行 {1}")},
            {"pa", new ExceptionWords("ਵਿਚ", "{0} ਵਿਚ ਲਾਈਨ: {1}")},
            {"jv", new ExceptionWords("ing", "ing {0}:baris {1}")},
            {"ko", new ExceptionWords("에서", "{0} 줄: {1}")},
            {"tr", new ExceptionWords("içinde", "{0}: satır {1}")}
        };

        /// <summary>
        /// This is a private value pair used only to build an ExceptionWording.
        /// </summary>
        private struct ExceptionWords
        {
            public ExceptionWords(string atFormat, string lineFormat)
            {
                AtFormat = atFormat;
                LineFormat = lineFormat;
            }

            public string AtFormat { get; }
            public string LineFormat { get; }
        }

        public static ExceptionWording CreateUsingCurrentUICulture()
        {
            if (CultureMap.TryGetValue(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, out var words))
                return new ExceptionWording(words.AtFormat, words.LineFormat);

            // This is the same wording as the "en" entry, used when the language is not in the
            // table.
            return new ExceptionWording("at", "in {0}:line {1}");
        }
    }
}
