/*
 * Looks up projects already loaded in MSBuild's global engine by absolute path, and returns their
 * XML or last-dirty time. Change subscription always reports false.
 */
using System;
using Microsoft.Build.BuildEngine;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.VSAddIn.Synchronisation;

namespace nCrunch.VSIntegration2008
{
	public class MSBuildProjectDataProxy : IMSBuildProjectDataProxy
	{
		public BuildXml GetBuildXmlForProject(FilePath projectFilePath)
		{
            var proj = Engine.GlobalEngine.GetLoadedProject(projectFilePath.AbsolutePath);
            // A path with no loaded project gives null rather than a BuildXml.
            return proj == null ? null : new BuildXml(proj.Xml);
		}

		public DateTime GetTimeLastChangedForProject(FilePath projectFilePath)
		{
			// Precondition: the project must already be loaded.
			return Engine.GlobalEngine.GetLoadedProject(projectFilePath.AbsolutePath).TimeOfLastDirty;
		}

		public bool TrySubscribeToChangeEvent(FilePath projectFilePath)
		{
			return false;
		}

		public bool TryUnsubscribeFromChangeEvent(FilePath projectFilePath)
		{
			return false;
		}

		public Action<FilePath> ChangeEventHandler { get; set; }
	}
}
