/*
 * Distinguishes classic .NET Framework from .NET Core execution platforms.
 */
namespace nCrunch.TestExecution
{
    public enum PlatformType
    {
        DotNetClassic,
        DotNetCore
    }
}
