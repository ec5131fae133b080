/*
 * Declares a message-only exception and an abstract test framework base whose virtual hooks
 * default to doing nothing: null directories, an empty proxy array and untouched reference lists,
 * so subclasses supply a description and override only what they need.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Compiler.BuildDataExtraction;
using nCrunch.Compiler.PlatformTypes;
using nCrunch.Common.IO;
using nCrunch.Common.ModuleManagement;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Compiler
{
	public class InstrumentationException : System.Exception
	{
		public InstrumentationException(string message)
			: base(message)
		{
		}
	}

	public abstract class TestFramework : ITestFramework, IModuleExtension
	{
		public abstract TestFrameworkDescription GetDescription();

		public virtual DirectoryPath GetDirectoryToCleanUpOnTermination(IBuildPlatformType platformType, DirectoryPath solutionDirectory)
		{
			return null;
		}

		public virtual DirectoryPath GetCustomWorkingDirectory(IBuildPlatformType platformType, DirectoryPath solutionDirectory)
		{
			return null;
		}

		public virtual TestExecution.Reflection.DynamicProxyInfo[] GetDynamicProxiesRequired(IBuildPlatformType platformType, FilePath[] referencedAssemblies)
		{
			// Returns an empty array rather than null, so the result can be iterated directly.
			return new DynamicProxyInfo[0];
		}

		/// <summary>
		/// The lists are passed as mutable IList instances, so overrides can edit them in place.
		/// </summary>
		public virtual void AdjustAssemblyReferences(IList<AssemblyReferenceFile> existingAssemblyReferences, IList<FilePath> contentFilePaths)
		{			
		}
	}
}
