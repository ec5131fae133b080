using System.Text.RegularExpressions;

namespace nCrunch.Common.Serialization
{
    /// <summary>
    /// Rewrites assembly-qualified type names written by one runtime so the other can load them:
    /// the core library is mscorlib under .NET Framework and System.Private.CoreLib under .NET 6 and
    /// later.
    /// </summary>
    public static class QualifiedNameConverter
    {
        private static readonly Regex _frameworkCoreLibrary = new Regex(@"mscorlib, Version=[\d.]+, Culture=neutral, PublicKeyToken=b77a5c561934e089", RegexOptions.Compiled);
        private static readonly Regex _net6CoreLibrary = new Regex(@"System\.Private\.CoreLib, Version=[\d.]+, Culture=neutral, PublicKeyToken=7cec85d7bea7798e", RegexOptions.Compiled);

        private static readonly bool _isRunningOnNet6 = typeof(object).Assembly.GetName().Name == "System.Private.CoreLib";

        /// <summary>
        /// Gives the name as the running runtime spells its core library; names of other assemblies
        /// are left alone.
        /// </summary>
        public static string ToNet6(string assemblyQualifiedName)
        {
            if (assemblyQualifiedName == null)
                return null;

            if (_isRunningOnNet6)
                return _frameworkCoreLibrary.Replace(assemblyQualifiedName, typeof(object).Assembly.FullName);

            return _net6CoreLibrary.Replace(assemblyQualifiedName, typeof(object).Assembly.FullName);
        }
    }
}
