/*
 * Turns a target framework moniker into a version string, then derives the task runner identifier
 * and the nuspec framework name from that string.
 */
using System;

namespace nCrunch.Core.PlatformTypes
{
    [Serializable]
    public class DotNetCoreFrameworkVersion
    {
        private string _versionString;

        private bool IsNetCoreAppValue;

        public DotNetCoreFrameworkVersion(string targetFramework)
        {
            if (targetFramework.StartsWith("netcoreapp", StringComparison.OrdinalIgnoreCase))
            {
                // Strips the ten-character "netcoreapp" prefix and appends ".0", e.g.
                // "netcoreapp2.1" gives "2.1.0".
                _versionString = targetFramework.Substring(10) + ".0";
                SetIsNetCoreAppValue(true);
            }
            else
            {
                _versionString = "0.0.0.0";
            }
        }

        public bool IsNetCoreApp
        {
            get
            {
                return IsNetCoreAppValue;
            }
        }

        private void SetIsNetCoreAppValue(bool value)
        {
            IsNetCoreAppValue = value;
        }

        public string GetTaskRunnerVersionIdentifier()
        {
            if (int.Parse(_versionString.Split('.')[0]) >= 2)
                return "aspnetcore20";

            return "aspnetcore10";
        }

        public string VersionString
        {
            get
            {
                return _versionString;
            }
        }

        public string GetNuspecVersionString()
        {
            // Keeps the first three characters, e.g. "2.1.0" gives "netcoreapp2.1".
            return "netcoreapp" + _versionString.Substring(0, 3);
        }
    }
}
