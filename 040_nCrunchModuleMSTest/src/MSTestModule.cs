/*
 * Lists the four extensions the MSTest module contributes: the framework description, the
 * utilisation type identifier, the settings provider and the snapshot component extension.
 */
using System.Collections.Generic;
using nCrunch.Common.ModuleManagement;
using nCrunch.Core.ModuleManagement;

namespace nCrunch.Module.MSTest
{
	public class MSTestModule : ICrunchModule
	{	
		public IList<ModuleExtensionReference> GetModuleExtensions()
		{
			return new[] 
			{
				ModuleExtensionReference.Create<MSTestFramework>(),
                ModuleExtensionReference.Create<MSTestFrameworkUtilisationTypeIdentifier>(),
                ModuleExtensionReference.Create<MSTestSettings>(),
                ModuleExtensionReference.Create<MSTestSnapshotComponentExtension>()
            };
		}
	}
}
