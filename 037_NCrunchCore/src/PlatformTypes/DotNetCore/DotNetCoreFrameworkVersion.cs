/*
 * Turns a target framework moniker into a dotted version string, then derives the task runner
 * identifier and the nuspec framework name from it. The constructor sets all state, and nothing
 * changes it afterwards.
 */
using System;

namespace nCrunch.Core.PlatformTypes.DotNetCore
{
    [Serializable]
    public class DotNetCoreFrameworkVersion
    {
        private string _versionString;

        /// <summary>
        /// "netcoreapp3.1" gives "3.1.0". For a moniker the next-generation check accepts,
        /// "net8.0-windows" gives "8.0" and "net6" gives "6.0". Anything else, such as a
        /// netstandard moniker, gets "1.1.0" and leaves IsNetCoreApp false. Every branch leaves at
        /// least one dot, which GetNuspecVersionString needs for parts[1].
        /// </summary>
        public DotNetCoreFrameworkVersion(string targetFramework)
        {
            if (targetFramework.StartsWith("netcoreapp", StringComparison.OrdinalIgnoreCase))
            {
                _versionString = targetFramework.Substring("netcoreapp".Length) + ".0";
                IsNetCoreApp = true;
            }
            else if (NetCoreVNextPlatformTypeFactory.PlatformTypeIsNetCoreVNext(targetFramework))
            {
                _versionString = targetFramework.Substring(3);

                if (_versionString.Contains("-"))
                    _versionString = _versionString.Substring(0, _versionString.IndexOf('-'));

                if (!_versionString.Contains("."))
                    _versionString += ".0";

                IsNetCoreApp = true;
            }
            else
                _versionString = "1.1.0";
        }

        public bool IsNetCoreApp { get; private set; }

        public string GetTaskRunnerVersionIdentifier()
        {
            if (_versionString.Contains("."))
            {
                // Only the major part decides: "3.1.0" gives 3 and so "20", while the fallback
                // "1.1.0" gives "10".
                var major = int.Parse(_versionString.Split('.')[0]);
                return major >= 2 ? "20" : "10";
            }

            return "20";
        }

        public string VersionString
        {
            get { return _versionString; }
        }

        /// <summary>
        /// Takes the major and minor parts, so "3.1.0" gives ".NETCoreApp3.1"; a two-digit major
        /// like "10.0" yields ".NETCoreApp10.0".
        /// </summary>
        public string GetNuspecVersionString()
        {
            var parts = _versionString.Split('.');
            return ".NETCoreApp" + parts[0] + "." + parts[1];
        }
    }
}
