/*
 * Tracks an on, off or default setting for each source line, from directives made of a phrase
 * followed by off, on or default, matched case-insensitively. A directive sets the value for its
 * own line and every following line until the next directive. Lookups return Default for any line
 * outside the parsed range, or when nothing was parsed.
 */
using System;
using nCrunch.Common;

namespace nCrunch.Compiler.InlineDirectives
{
    [Serializable]
    public class BooleanInlineDirective : InlineDirective
    {
        private byte[] _valueByLineIndex;
        private readonly string _directivePhrase;

        public BooleanInlineDirective(string directivePhrase) 
            : base(directivePhrase)
        {
            _directivePhrase = directivePhrase;
        }

        protected override void ParseDirectives(string[] content)
        {
            _valueByLineIndex = new byte[content.Length];
            parseRangedInstrumentationDirectives(content);
        }

        private void parseRangedInstrumentationDirectives(string[] content)
        {
            var currentValue = BoolSettingValue.Default;
            for (int i = 0; i < content.Length; i++)
            {
                string line = content[i];
                // Null lines leave their slot at zero but do not interrupt the running value.
                if (line != null)
                {
                    if (line.ContainsCaseInsensitive(_directivePhrase + " off"))
                        currentValue = BoolSettingValue.Off;
                    else if (line.ContainsCaseInsensitive(_directivePhrase + " on"))
                        currentValue = BoolSettingValue.On;
                    else if (line.ContainsCaseInsensitive(_directivePhrase + " default"))
                        currentValue = BoolSettingValue.Default;

                    _valueByLineIndex[i] = (byte) currentValue;
                }
            }
        }

        public BoolSettingValue GetSettingValue(int lineIndex)
        {
            if (_valueByLineIndex == null || lineIndex >= _valueByLineIndex.Length || lineIndex < 0)
                return BoolSettingValue.Default;

            return (BoolSettingValue) _valueByLineIndex[lineIndex];
        }
    }
}
