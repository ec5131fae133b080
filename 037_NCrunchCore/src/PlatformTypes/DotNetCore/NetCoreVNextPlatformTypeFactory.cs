/*
 * Decides whether a project's TargetFramework names .NET 5 or later, and if so creates a
 * DotNetCorePlatformType for it. The framework is read at load time through a scalar query
 * element, which must fill _targetFramework before CheckIfApplies or CreatePlatformType gives a
 * meaningful answer.
 */
using System;
using System.Collections.Generic;
using nCrunch.Compiler;
using nCrunch.Compiler.BuildDataExtraction;
using nCrunch.Compiler.PlatformTypes;

namespace nCrunch.Core.PlatformTypes.DotNetCore
{
    [Serializable]
    public class NetCoreVNextPlatformTypeFactory : IPlatformTypeFactory
    {
        private string _targetFramework;

        public static bool PlatformTypeIsNetCoreVNext(string targetFramework)
        {
            // Trace: "net6.0-windows" becomes "net6.0", then "6", which passes. "net48" yields
            // "48" and is rejected by its leading 4. "netcoreapp3.1" yields "coreapp3", which
            // fails the number check.
            if (!targetFramework.StartsWith("net"))
                return false;

            if (targetFramework.Contains("-")) //strip out OS specific versions such as 5.0-windows
                targetFramework = targetFramework.Substring(0, targetFramework.IndexOf("-"));

            var versionIdentifier = targetFramework.Substring(3);
            if (versionIdentifier.Contains("."))
                versionIdentifier = versionIdentifier.Substring(0, versionIdentifier.IndexOf('.'));

            if (!isNumber(versionIdentifier))
                return false;

            if (versionIdentifier == "20") return false;
            if (versionIdentifier == "35") return false;
            if (versionIdentifier.StartsWith("4")) return false;

            return int.Parse(versionIdentifier) >= 5;
        }
        
        public bool CheckIfApplies()
        {
            return PlatformTypeIsNetCoreVNext(_targetFramework);
        }

        private static bool isNumber(string potentialNumber)
        {
            return Int32.TryParse(potentialNumber.ToString(), out _);
        }

        public IBuildPlatformType CreatePlatformType()
        {
            return new DotNetCorePlatformType(_targetFramework);
        }

        public IList<IBuildQueryElement> GetLoadTimeQueryElements()
        {
            return new[]
            {
                new ScalarQueryElement(result => _targetFramework = result, "TargetFramework")
            };
        }
    }
}
