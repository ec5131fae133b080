/*
 * Creates DotNetClassicPlatformType instances from two values read while a project loads.
 * GetLoadTimeQueryElements hands out two scalar query elements whose callbacks store the target
 * framework and the implicit framework define. CreatePlatformType must run after those callbacks.
 * It maps the stored framework string to a version and sets the CPS flag whenever the define is
 * non-empty. CheckIfApplies accepts every project.
 */
using System;
using System.Collections.Generic;
using static aq;
using nCrunch.Common;
using nCrunch.Compiler;
using nCrunch.Compiler.BuildDataExtraction;
using nCrunch.Compiler.PlatformTypes;

namespace nCrunch.Core.PlatformTypes
{
	[Serializable]
	public class DotNetClassicPlatformTypeFactory : IPlatformTypeFactory
	{
		private string _targetFramework;
		private string _implicitFrameworkDefine;
		
		public bool CheckIfApplies()
		{
			return true;
		}

		public IBuildPlatformType CreatePlatformType()
		{
			return new DotNetClassicPlatformType() { FrameworkVersion = ResolveTargetFrameworkVersion(), UsesCPSBuildSystem = !_implicitFrameworkDefine.IsEmptyOrNull() };
		}

		/// <summary>
		/// Unlike the platform type's own mapping, this one also accepts one further string each
		/// for V4_6 and V4_6_1, compared case-insensitively. It has no entries above V4_6_1, so
		/// later frameworks give Unknown here until the platform type resolves them again.
		/// </summary>
		private DotNetClassicFrameworkVersion ResolveTargetFrameworkVersion()
		{
			if( _targetFramework == nr( 336049306 ) || _targetFramework == nr( 336062616 ) )
				return DotNetClassicFrameworkVersion.V2_0;
			else if( _targetFramework == nr( 336062595 ) )
				return DotNetClassicFrameworkVersion.V3_5;
			else if( _targetFramework == nr( 336062606 ) )
				return DotNetClassicFrameworkVersion.V4_0;
			else if( _targetFramework == nr( 336062585 ) )
				return DotNetClassicFrameworkVersion.V4_5;
			else if( _targetFramework == nr( 336062566 ) || _targetFramework == nr( 336049285 ) )
				return DotNetClassicFrameworkVersion.V4_5_1;
			else if( _targetFramework == nr( 336062547 ) )
				return DotNetClassicFrameworkVersion.V4_5_3;
			else if( _targetFramework == nr( 336062558 ) || _targetFramework.CompareCaseInsensitive( nr( 336049266 ) ) )
				return DotNetClassicFrameworkVersion.V4_6;
			else if( _targetFramework == nr( 336062539 ) || _targetFramework.CompareCaseInsensitive( nr( 336049279 ) ) )
				return DotNetClassicFrameworkVersion.V4_6_1;
			
			return DotNetClassicFrameworkVersion.Unknown;
		}

		public System.Collections.Generic.IList<IBuildQueryElement> GetLoadTimeQueryElements()
		{
			// Each element pairs a store callback with the name of the build value it asks for.
			return new IBuildQueryElement[] { new ScalarQueryElement( this.ResolveTargetFrameworkVersion, nr( 336049260 ) )
			                                  , new ScalarQueryElement( this.ResolveImplicitFrameworkDefine, nr( 336049238 ) )
			                                };
		}

		private void ResolveTargetFrameworkVersion( string value )
		{
			_targetFramework = value;
		}

		private void ResolveImplicitFrameworkDefine( string value )
		{
			_implicitFrameworkDefine = value;
		}
	}
}
