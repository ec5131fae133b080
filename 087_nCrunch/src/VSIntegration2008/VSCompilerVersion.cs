/*
 * Reports compiler details through ICompilerVersion, giving a null directory and a looked-up
 * version string.
 */
using nCrunch.Compiler;

namespace nCrunch.VSIntegration2008
{
    public class VSCompilerVersion : ICompilerVersion
    {
        public string CompilerDirectory
        {
            // No directory is ever supplied, so callers get null every time.
            get { return null; }
        }

        public string CompilerVersion
        {
            get { return v.dw(1418951168); }
        }
    }
}
