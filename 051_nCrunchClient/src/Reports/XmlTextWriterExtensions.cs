using System.Text;
using System.Xml;

namespace nCrunch.Client.Reports
{
    public static class XmlTextWriterExtensions
    {
        /// <summary>
        /// Writes the text as one or more CDATA sections. Control characters other than tab, line feed
        /// and carriage return are dropped, and any
        /// "]]&gt;" is split across two sections, because it would otherwise end the section early.
        /// </summary>
        public static void WriteCDataSafe(this XmlTextWriter writer, string rawData)
        {
            var safeCharacterStringBuilder = new StringBuilder();

            foreach (var unsafeCharacter in rawData)
            {
                // Control characters below #x20, except #x9, #xA and #xD, are not allowed in XML
                if (unsafeCharacter >= 0x20 || unsafeCharacter == '\t' || unsafeCharacter == '\n' ||
                    unsafeCharacter == '\r')
                {
                    safeCharacterStringBuilder.Append(unsafeCharacter);
                }
            }

            var normalizedData = safeCharacterStringBuilder.ToString();

            int nextIndex = 0;

            while (true)
            {
                // For example, "a]]>b" is written as CDATA "a]]" followed by CDATA ">b". The split
                // keeps "]]" in the first section and puts ">" at the start of the next.
                int terminatingElement = normalizedData.IndexOf("]]>", nextIndex);

                if (terminatingElement < 0)
                {
                    break;
                }

                writer.WriteCData(normalizedData.Substring(nextIndex, terminatingElement - nextIndex + 2));

                // The search resumes at the ">", so the next section starts with it and no
                // character is lost.
                nextIndex = terminatingElement + 2;

                if (nextIndex >= normalizedData.Length)
                {
                    return;
                }
            }

            if (nextIndex > 0)
            {
                writer.WriteCData(normalizedData.Substring(nextIndex));
            }
            else
            {
                // With no "]]>" found, the whole text goes into a single section. Empty input
                // writes an empty CDATA section.
                writer.WriteCData(normalizedData);
            }
        }
    }
}
