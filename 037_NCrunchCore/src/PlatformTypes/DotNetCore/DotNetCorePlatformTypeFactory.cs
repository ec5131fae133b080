/*
 * Reads the project's TargetFramework property through a load-time query, then uses it to decide
 * whether the .NET Core platform type applies and to create it. The query must run first, since
 * the other two members read the field it sets, and netstandard targets also match.
 */
using System;
using System.Collections.Generic;
using nCrunch.Compiler.BuildDataExtraction;
using nCrunch.Compiler.PlatformTypes;

namespace nCrunch.Core.PlatformTypes.DotNetCore
{
    [Serializable]
    public class DotNetCorePlatformTypeFactory : IPlatformTypeFactory
    {
        private string _targetFramework;

        public bool CheckIfApplies()
        {
            return _targetFramework.StartsWith("netcoreapp", StringComparison.CurrentCultureIgnoreCase) ||
                _targetFramework.StartsWith("netstandard", StringComparison.CurrentCultureIgnoreCase);
        }

        public IBuildPlatformType CreatePlatformType()
        {
            return new DotNetCorePlatformType(_targetFramework);
        }

        public IList<IBuildQueryElement> GetLoadTimeQueryElements()
        {
            // The callback stores the evaluated property value; until it runs, _targetFramework is
            // null.
            return new IBuildQueryElement[] {new ScalarQueryElement(result => _targetFramework = result, "TargetFramework")};
        }
    }
}
