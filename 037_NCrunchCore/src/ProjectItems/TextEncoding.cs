/*
 * Detects a file's encoding from its leading byte order mark and keeps only the code page and
 * whether a mark was present. ContentEncoding rebuilds a matching Encoding from that pair, and
 * equality and hashing use the same pair. Content with no recognised mark counts as UTF-8 without
 * one.
 */
using System;
using System.Text;
using nCrunch.Common;

namespace nCrunch.Core.ProjectItems
{
    /// <summary>
    /// The encoding of a source file as found on disk, so its text is written back the same way:
    /// the byte order mark decides it, and a file without one is read as UTF-8.
    /// </summary>
    [Serializable]
    public class TextEncoding
    {
        private readonly int _codePage;
        private readonly bool _hasPreamble;

        public TextEncoding(int codePage, bool hasPreamble)
        {
            _codePage = codePage;
            _hasPreamble = hasPreamble;
        }

        public static TextEncoding Detect(byte[] content)
        {
            // The four-byte UTF-32 mark must be checked before the UTF-16 one, because it also
            // begins with FF FE.
            if (startsWith(content, 0xFF, 0xFE, 0x00, 0x00))
                return new TextEncoding(Encoding.UTF32.CodePage, true);
            if (startsWith(content, 0xEF, 0xBB, 0xBF))
                return new TextEncoding(Encoding.UTF8.CodePage, true);
            if (startsWith(content, 0xFF, 0xFE))
                return new TextEncoding(Encoding.Unicode.CodePage, true);
            if (startsWith(content, 0xFE, 0xFF))
                return new TextEncoding(Encoding.BigEndianUnicode.CodePage, true);

            return new TextEncoding(Encoding.UTF8.CodePage, false);
        }

        private static bool startsWith(byte[] content, params byte[] preamble)
        {
            // Content shorter than the mark cannot match, so empty content falls through to UTF-8.
            if (content.Length < preamble.Length)
                return false;

            for (var i = 0; i < preamble.Length; i++)
                if (content[i] != preamble[i])
                    return false;

            return true;
        }

        /// <summary>
        /// Writes the byte order mark only when the file had one.
        /// </summary>
        public Encoding ContentEncoding
        {
            get
            {
                // Builds a new instance on each read, writing the mark only when the original had
                // one.
                if (_codePage == Encoding.UTF8.CodePage)
                    return new UTF8Encoding(_hasPreamble);
                if (_codePage == Encoding.Unicode.CodePage)
                    return new UnicodeEncoding(false, _hasPreamble);
                if (_codePage == Encoding.BigEndianUnicode.CodePage)
                    return new UnicodeEncoding(true, _hasPreamble);
                if (_codePage == Encoding.UTF32.CodePage)
                    return new UTF32Encoding(false, _hasPreamble);

                // Other code pages come from Encoding.GetEncoding.
                return Encoding.GetEncoding(_codePage);
            }
        }

        public string GetStringDiscardingPreamble(byte[] content)
        {
            return ContentEncoding.GetStringDiscardingPreamble(content);
        }

        public override bool Equals(object obj)
        {
            var that = obj as TextEncoding;
            return that != null && that._codePage == _codePage && that._hasPreamble == _hasPreamble;
        }

        public override int GetHashCode()
        {
            // The flag is folded into bit 20, so equal instances always share a hash.
            return _codePage ^ (_hasPreamble ? 1 << 20 : 0);
        }
    }
}
