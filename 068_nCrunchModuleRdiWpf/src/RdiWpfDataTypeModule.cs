/*
 * Module entry point whose only extension is RdiWpfDataTypeHandlerExtension, which supplies the
 * WPF type handlers.
 */
namespace nCrunch.Module.Rdi.Wpf
{
	using System.Collections.Generic;

	using nCrunch.Common.ModuleManagement;
	using nCrunch.Core.ModuleManagement;
	
	public class RdiWpfDataTypeModule : ICrunchModule
	{
		public IList<ModuleExtensionReference> GetModuleExtensions()
		{
			return new[] { ModuleExtensionReference.Create<RdiWpfDataTypeHandlerExtension>() };
		}
	}
}
