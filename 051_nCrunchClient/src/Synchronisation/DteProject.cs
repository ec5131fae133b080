/*
 * Serializable holder for a project file path and its BuildXml, plus a flag taken from an optional
 * constructor argument that defaults to false; none of these change after construction.
 */
using System;
using nCrunch.Common.IO;
using nCrunch.Compiler;

namespace nCrunch.Client.Synchronisation
{
	[Serializable]
    public class DteProject
    {
		public DteProject(FilePath projectFilePath, BuildXml projectXml, bool isLoadedFromFile = false)
		{
			ProjectFilePath = projectFilePath;
			ProjectXml = projectXml;
			IsLoadedFromFile = isLoadedFromFile;
		}

		public bool IsLoadedFromFile { get; private set; }

		public FilePath ProjectFilePath { get; private set; }

		public BuildXml ProjectXml { get; private set; }
    }
}
