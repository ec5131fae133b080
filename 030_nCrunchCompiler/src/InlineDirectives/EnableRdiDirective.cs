/*
 * Boolean directive that switches RDI per line using the rdi directive phrase.
 */
using System;

namespace nCrunch.Compiler.InlineDirectives
{
    [Serializable]
    public class EnableRdiDirective : BooleanInlineDirective
    {
        public EnableRdiDirective() 
            : base("ncrunch: rdi")
        {
        }
    }
}
