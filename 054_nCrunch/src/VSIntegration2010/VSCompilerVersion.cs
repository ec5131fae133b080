/*
 * Reports the compiler directory by reading a registry value on every property access, and always
 * reports a null compiler version.
 */
using nCrunch.Compiler;

namespace nCrunch.VSIntegration2010
{
    public class VSCompilerVersion : ICompilerVersion
    {
        public string CompilerDirectory
        {
            get { return GetCompilerDirectory(); }
        }

        public string CompilerVersion
        {
            get { return null; }
        }

        private string GetCompilerDirectory()
        {
            // The result is null when the value is missing or not a string.
            return Microsoft.Win32.Registry.GetValue(r.cm(-303815184), r.cm(-303815254), null) as string;
        }
    }
}
