/*
 * Finds the Machine.Specifications assembly once and caches it in a static field. It prefers a
 * copy already loaded in the current AppDomain and otherwise loads it through NCrunchAssembly.
 */
using System;
using System.Reflection;
using System.Linq;
using nCrunch.Common;

namespace nCrunch.Module.MSpec.Integration
{
	internal static class FrameworkAssembly
	{
		private const string MSpecFrameworkAssembly = "Machine.Specifications";

		private static Assembly _assembly;

		public static Assembly Assembly
		{
			get
			{
				if (_assembly == null)
					_assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == MSpecFrameworkAssembly)
					            ?? NCrunchAssembly.Load(MSpecFrameworkAssembly);
				return _assembly;
			}
		}
	}
}
