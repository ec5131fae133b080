/*
 * Marks which source lines have coverage disallowed. A single-line directive disallows only the
 * line it is on, and start and end directives disallow every line between them, the markers
 * included. Parsing makes two passes over the same array, and lookups return false when nothing
 * was parsed or the index lies past the end.
 */
using System;
using nCrunch.Common;

namespace nCrunch.Compiler.InlineDirectives
{
    [Serializable]
    public class CoverageDisallowedDirective : InlineDirective
    {
        private bool[] _coverageDisallowedByLineIndex;

        public CoverageDisallowedDirective() 
            : base("ncrunch: no coverage")
        {
        }

        protected override void ParseDirectives(string[] content)
        {
            _coverageDisallowedByLineIndex = new bool[content.Length];
            parseSingleInstrumentationDirectives(content);
            // The ranged pass must run second, since it ORs each ordinary line with the
            // single-line result instead of overwriting it.
            parseRangedInstrumentationDirectives(content);
        }

        private void parseSingleInstrumentationDirectives(string[] content)
        {
            for (int index = 0; index < content.Length; index++)
            {
                string line = content[index];
                if (line != null)
                    _coverageDisallowedByLineIndex[index] = line.ContainsCaseInsensitive("ncrunch: no coverage");
            }
        }

        /// <summary>
        /// Example: lines x, start, y, end, z give false, true, true, true, false; an end with no
        /// start marks only its own line, and a start with no end runs to the last line.
        /// </summary>
        private void parseRangedInstrumentationDirectives(string[] content)
        {
            bool instrumentOmissionZoneActive = false;
            for (int i = 0; i < content.Length; i++)
            {
                string line = content[i];
                if (line != null)
                {
                    if (line.ContainsCaseInsensitive("ncrunch: no coverage start"))
                    {
                        instrumentOmissionZoneActive = true;
                        _coverageDisallowedByLineIndex[i] = true;
                    }
                    else if (line.ContainsCaseInsensitive("ncrunch: no coverage end"))
                    {
                        instrumentOmissionZoneActive = false;
                        _coverageDisallowedByLineIndex[i] = true;
                    }
                    else
                        _coverageDisallowedByLineIndex[i] = instrumentOmissionZoneActive || _coverageDisallowedByLineIndex[i];
                }
            }
        }

        public bool IsCoverageDisallowed(int lineIndex)
        {
            if (_coverageDisallowedByLineIndex == null || lineIndex >= _coverageDisallowedByLineIndex.Length)
                return false;

            return _coverageDisallowedByLineIndex[lineIndex];
        }
    }
}
