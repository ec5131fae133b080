/*
 * Base for line directives: Prepare parses the split lines only when the whole member text
 * contains the directive's tagline, case-insensitively. Members without the tagline keep no
 * per-line data, so subclass lookups fall back to their defaults.
 */
using System;
using nCrunch.Common;

namespace nCrunch.Compiler.InlineDirectives
{
    [Serializable]
    public abstract class InlineDirective
    {
        private readonly string _commentTagline;

        protected abstract void ParseDirectives(string[] content);

        public InlineDirective(string commentTagline)
        {
            _commentTagline = commentTagline;
        }

        public void Prepare(string codeMemberContent, string[] contentInLines)
        {
            if (codeMemberContent.ContainsCaseInsensitive(_commentTagline))
                ParseDirectives(contentInLines);
        }
    }
}
