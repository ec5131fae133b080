using System.Collections.Generic;
using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler;
using nCrunch.Core.ModuleManagement;
using nCrunch.Core.TestManagement;

namespace nCrunch.Module.MSpec
{
	/// <summary>
	/// The entry point for the MSpec module.  nCrunch instantiates an instance of this class as soon as the
	/// module is loaded.
	/// </summary>
	public class MSpecModule : ICrunchModule
	{
		/// <summary>
		/// Gets the extensions defined by this nCrunch module.
		/// </summary>
		/// <returns>The module extensions.</returns>
		public IList<ModuleExtensionReference> GetModuleExtensions()
		{
			// Only extensions listed here are registered. Dropping MSpecSettings, for example,
			// would remove the MSpecEnabled switch that the utilisation identifier reads.
			return new[]
			{
           		ModuleExtensionReference.Create<MSpecTestFramework>(),
           		ModuleExtensionReference.Create<MSpecFrameworkUtilisationTypeIdentifier>(),
				ModuleExtensionReference.Create<MSpecSettings>(),
			};
		}
	}
}
