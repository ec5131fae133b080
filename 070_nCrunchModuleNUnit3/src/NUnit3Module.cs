/*
 * Registers the module's four extensions: the NUnit 3 test framework, its utilisation type
 * identifier, its settings provider and the ParallelizableAttribute warner.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.ModuleManagement;
using nCrunch.Core.ModuleManagement;

namespace nCrunch.Module.NUnit3
{
	public class NUnit3Module : ICrunchModule
	{
		public IList<ModuleExtensionReference> GetModuleExtensions()
		{
			return new[]
			{
				ModuleExtensionReference.Create<NUnit3TestFramework>(),
				ModuleExtensionReference.Create<NUnit3TestFrameworkUtilisationTypeIdentifier>(),
				ModuleExtensionReference.Create<NUnit3Settings>(),
				ModuleExtensionReference.Create<NUnit3ParallelizableWarner>()
			};
		}
	}
}
