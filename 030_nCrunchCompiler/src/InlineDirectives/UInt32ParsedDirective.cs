/*
 * Tracks an unsigned numeric setting for each source line, taken from the text that follows a
 * directive phrase. The value starts at 0 and carries forward to every later line until the next
 * directive. Lookups past the end, or before any parsing, return 0.
 */
using System;
using nCrunch.Common;

namespace nCrunch.Compiler.InlineDirectives
{
    [Serializable]
    public class UInt32ParsedDirective : InlineDirective
    {
        private uint[] _settingValueByLineIndex;
        private readonly string _directive;

        public UInt32ParsedDirective(string directive) 
            : base(directive)
        {
            _directive = directive;
        }

        protected override void ParseDirectives(string[] content)
        {
            _settingValueByLineIndex = new uint[content.Length];
            parseRangedInstrumentationDirectives(content);
        }

        private void parseRangedInstrumentationDirectives(string[] content)
        {
            uint currentValue = 0;
            for (int i = 0; i < content.Length; i++)
            {
                string line = content[i];
                if (line != null)
                {
                    int position = line.IndexOf(_directive, StringComparison.OrdinalIgnoreCase);

                    if (position >= 0)
                    {
                        // Example: a line ending in the phrase then 500 sets 500, and unlimited
                        // maps to UInt32.MaxValue. Text that fails to parse makes TryParse set the
                        // running value to 0.
                        string part = line.Substring(position + _directive.Length);

                        if (part.CompareCaseInsensitive("unlimited"))
                            currentValue = UInt32.MaxValue;
                        else
                            uint.TryParse(part, out currentValue);
                    }

                    _settingValueByLineIndex[i] = currentValue;
                }
            }
        }

        public uint GetMethodDataLimitSetting(int lineIndex)
        {
            if (_settingValueByLineIndex == null || lineIndex >= _settingValueByLineIndex.Length)
                return 0;

            return _settingValueByLineIndex[lineIndex];
        }
    }
}
