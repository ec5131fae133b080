/*
 * Builds DotNetClassicPlatformType from two load-time MSBuild properties. GetLoadTimeQueryElements
 * returns callbacks that store TargetFramework and ImplicitFrameworkDefine in fields, so
 * CreatePlatformType reads meaningful values only after those queries have run. A non-empty
 * ImplicitFrameworkDefine marks the project as using the CPS build system. CheckIfApplies accepts
 * every project.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Compiler.BuildDataExtraction;
using nCrunch.Compiler.PlatformTypes;
using nCrunch.Core.ModuleManagement;

namespace nCrunch.Core.PlatformTypes.DotNetClassic
{
    [Serializable]
    public class DotNetClassicPlatformTypeFactory : IPlatformTypeFactory
    {
        private string _targetFramework;
        private string _implicitFrameworkDefine;

        public bool CheckIfApplies() => true;

        public IBuildPlatformType CreatePlatformType()
        {
            return new DotNetClassicPlatformType() { FrameworkVersion = FrameworkVersionResolver.GetClassicFrameworkVersionFromTargetFrameworkString( _targetFramework ),
                UsesCPSBuildSystem = !_implicitFrameworkDefine.IsEmptyOrNull()};
        }

        public IList<IBuildQueryElement> GetLoadTimeQueryElements()
        {
            return new IBuildQueryElement[]
            {
                new ScalarQueryElement( result => _targetFramework = result, "TargetFramework" ),
                new ScalarQueryElement( result => _implicitFrameworkDefine = result, "ImplicitFrameworkDefine" ),
            };
        }
    }
}
