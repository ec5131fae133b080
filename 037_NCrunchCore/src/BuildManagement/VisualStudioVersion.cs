using nCrunch.Common;

namespace nCrunch.Core.BuildManagement
{
    /// <summary>
    /// The IDE releases where .NET SDK selection changes: from VS 16 (2019) the SDK resolver can be
    /// steered through environment variables, and from VS 17 (2022) the IDE runs the SDK in its own
    /// process and picks the latest SDK installed.
    /// </summary>
    public static class VisualStudioVersion
    {
        public const IDEVersion VS16And19 = IDEVersion.VS2019;
        public const IDEVersion VS17To21 = IDEVersion.VS2022;
    }
}
