/*
 * Lists .NET Framework versions from 3.5 to 4.6.2, then NotSpecified; the zero default is
 * Framework3_5.
 */
namespace nCrunch.Compiler
{
    public enum FrameworkVersion
    {
        Framework3_5,
        Framework4_0,
        Framework4_5,
        Framework451,
        Framework452,
        Framework46,
        Framework461,
        Framework462,
        NotSpecified
    }
}
