namespace nCrunch.Compiler
{
    /// <summary>
    /// A .NET Framework version, in ascending order. Unknown is no version (nothing specified);
    /// ToolsParserNecessary means the version is to be read from the project's ToolsVersion;
    /// DotNetCore stands for .NET (Core), which has no framework version of this kind. The other
    /// names are spellings callers use for the same versions.
    /// </summary>
    public enum DotNetClassicFrameworkVersion
    {
        Unknown = 0,
        Framework_2_0,
        Framework_3_5,
        Framework_4_0,
        Framework_4_5,
        Framework_4_5_1,
        Framework_4_5_2,
        Framework_4_6,
        Framework_4_6_1,
        Framework_4_6_2,
        Framework_4_7,
        Framework_4_7_1,
        Framework_4_7_2,
        Framework_4_8,
        Framework_4_8_1,
        ToolsParserNecessary = 1000,
        DotNetCore = 1001,

        None = Unknown,
        Auto = Unknown,
        Framework40 = Framework_4_0,
        Framework45 = Framework_4_5,
        Framework451 = Framework_4_5_1,
        Framework46 = Framework_4_6,
        Framework471 = Framework_4_7_1,
        Framework472 = Framework_4_7_2
    }
}
