/*
 * Selects the .NET Core platform from a project's target framework, which the load-time query
 * element writes into the field. CheckIfApplies needs that value first and accepts names starting
 * with netcoreapp or netstandard in any case, such as "netstandard2.0".
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Compiler.BuildDataExtraction;
using nCrunch.Compiler.PlatformTypes;

namespace nCrunch.Core.PlatformTypes
{
	[Serializable]
	public class DotNetCorePlatformTypeFactory : IPlatformTypeFactory
	{
		private string _targetFramework;

		public bool CheckIfApplies()
		{
			if (_targetFramework.StartsWith("netcoreapp", StringComparison.CurrentCultureIgnoreCase))
				return true;

			return _targetFramework.StartsWith("netstandard", StringComparison.CurrentCultureIgnoreCase);
		}

		public IBuildPlatformType CreatePlatformType()
		{
			return new DotNetCorePlatformType(_targetFramework);
		}

		public IList<IBuildQueryElement> GetLoadTimeQueryElements()
		{
			return new[]
			{
				new ScalarQueryElement(t => _targetFramework = t, ConfigurationBuildTargetData.TargetFramework)
			};
		}
	}
}
