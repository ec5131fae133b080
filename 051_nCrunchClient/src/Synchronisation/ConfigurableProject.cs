/*
 * Holds a project's file path, visible target framework and unique name, along with a display
 * name. For example, Foo.csproj with framework net6.0 gets the name "Foo <net6.0>", while an empty
 * or null framework gives just "Foo".
 */
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.Client.Synchronisation
{
	public class ConfigurableProject
	{
		public ConfigurableProject(FilePath filePath, string visibleTargetFramework, ComponentUniqueName uniqueName)
		{
			Name = filePath.GetExtensionlessFileName();
			if (!visibleTargetFramework.IsEmptyOrNull())
				Name += " <" + visibleTargetFramework + ">";

			FilePath = filePath;
			VisibleTargetFramework = visibleTargetFramework;
			UniqueName = uniqueName;
		}

		public FilePath FilePath { get; private set; }

		public string Name { get; private set; }

		public string VisibleTargetFramework { get; private set; }

		public ComponentUniqueName UniqueName { get; private set; }
	}
}
