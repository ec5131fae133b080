namespace nCrunch.Compiler
{
    /// <summary>
    /// Selects the default build framework or .NET Core; Default is the zero value.
    /// </summary>
    public enum TargetBuildFramework
    {
        Default,
        DotNetCore
    }
}
