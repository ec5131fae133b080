/*
 * Builds the per-line directive data for one code member and answers per-line queries for coverage
 * exclusion, RDI enablement and two numeric limits. The constructor exits early when the text
 * lacks the common directive prefix, leaving every directive null, and each getter then returns
 * its default: false, Default or 0. Otherwise the text is split into lines once and every
 * directive is prepared from those same lines, so a line index means the same line for all four.
 */
using System;
using nCrunch.Common;

namespace nCrunch.Compiler.InlineDirectives
{
    [Serializable]
    public class ParsedInlineDirectives
    {
        private readonly CoverageDisallowedDirective _coverageDisallowedDirective;
        private readonly BooleanInlineDirective _enableRdiDirective;
        private readonly UInt32ParsedDirective _methodDataLimitDirective;
        private readonly UInt32ParsedDirective _stringLengthLimitDirective;

        public ParsedInlineDirectives(string codeMemberContent)
        {
            if (!codeMemberContent.ContainsCaseInsensitive("ncrunch:"))
                return;

            // Splitting happens only after the prefix check, so members with no directives cost
            // just one search.
            string[] linesInContent = codeMemberContent.SplitByLineEndings();
            _coverageDisallowedDirective = new CoverageDisallowedDirective();
            _coverageDisallowedDirective.Prepare(codeMemberContent, linesInContent);

            _enableRdiDirective = new BooleanInlineDirective("ncrunch: rdi");
            _enableRdiDirective.Prepare(codeMemberContent, linesInContent);

            // The numeric phrases end in a space so that the value can be cut off directly after
            // the phrase.
            _methodDataLimitDirective = new UInt32ParsedDirective("ncrunch: method data limit ");
            _methodDataLimitDirective.Prepare(codeMemberContent, linesInContent);

            _stringLengthLimitDirective = new UInt32ParsedDirective("ncrunch: string length limit ");
            _stringLengthLimitDirective.Prepare(codeMemberContent, linesInContent);
        }

        public bool IsCoverageDisallowed(int lineIndex)
        {
            if (_coverageDisallowedDirective == null)
                return false;

            return _coverageDisallowedDirective.IsCoverageDisallowed(lineIndex);
        }

        public BoolSettingValue GetEnableRdiSetting(int lineIndex)
        {
            if (_enableRdiDirective == null)
                return BoolSettingValue.Default;

            return _enableRdiDirective.GetSettingValue(lineIndex);
        }

        public uint GetMethodDataLimitSetting(int lineIndex)
        {
            if (_methodDataLimitDirective == null)
                return 0;

            return _methodDataLimitDirective.GetMethodDataLimitSetting(lineIndex);
        }

        public uint GetStringLengthLimitSetting(int lineIndex)
        {
            if (_stringLengthLimitDirective == null)
                return 0;

            return _stringLengthLimitDirective.GetMethodDataLimitSetting(lineIndex);
        }
    }
}
