/*
 * Extracts test framework assembly locations from an XML configuration held as a string. The first
 * read of TestFrameworkAssemblyFilePaths walks configuration/runtime/assemblyBinding; each
 * dependentAssembly's codeBase entries become file references, and its bindingRedirect entries
 * supply version ranges. The parsed array is cached, and every reference is marked DotNetClassic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;

namespace nCrunch.TestExecution
{
	[Serializable]
	public class CustomTestConfig
	{
		private static readonly VersionRange allVersions = new VersionRange(null, null, null);
		private TestFrameworkFileReference[] _testFrameworkAssemblyFilePaths;

		private CustomTestConfig()
		{
		}

		public CustomTestConfig(string configXml)
		{
			ConfigXml = configXml;
		}

		public string ConfigXml { get; private set; }

		private XElement[] getDependentAssemblySpecifications()
		{
			// First throws if configuration, runtime or assemblyBinding is missing, so such a
			// config fails on the first read of the property.
			return XDocument.Parse(ConfigXml)
					.Elements()
					.First(e => e.Name.LocalName == "configuration")
					.Elements()
					.First(e => e.Name.LocalName == "runtime")
					.Elements()
					.First(e => e.Name.LocalName == "assemblyBinding")
					.Elements()
					.Where(e => e.Name.LocalName == "dependentAssembly")
					.ToArray();
		}

		public TestFrameworkFileReference[] TestFrameworkAssemblyFilePaths
		{
			get
			{
				// An empty result is still a non-null array, so parsing happens only once.
				if (_testFrameworkAssemblyFilePaths == null)
				{
					parseFrameworkAssemblyReferences();
				}

				return _testFrameworkAssemblyFilePaths;
			}
		}

		private void parseFrameworkAssemblyReferences()
		{
			var assemblyReferences = new List<TestFrameworkFileReference>();

			var dependentAssemblyElements = getDependentAssemblySpecifications();

			foreach (XElement dependentAssemblyElement in dependentAssemblyElements)
			{
				var versionRanges = parseVersionRanges(dependentAssemblyElement);

				var codeBaseElements = dependentAssemblyElement.Elements().Where(e => e.Name.LocalName == "codeBase");

				foreach (XElement codeBaseElement in codeBaseElements)
				{
					var version = new AssemblyReferenceVersion(codeBaseElement.Attribute("version").Value);
					string href = codeBaseElement.Attribute("href").Value;
					if (href.StartsWith("file:///"))
					{
						href = new Uri(href).LocalPath;
					}

					href = href.Replace('/', System.IO.Path.DirectorySeparatorChar);

					var versionRange = versionRanges.SingleOrDefault(r => r.NewVersion == version) ?? allVersions;

					assemblyReferences.Add(new TestFrameworkFileReference(FilePath.FromAbsolutePath(href),
						versionRange.RangeStart, versionRange.RangeEnd, PlatformType.DotNetClassic));
				}
			}

			_testFrameworkAssemblyFilePaths = assemblyReferences.ToArray();
		}

		private IList<VersionRange> parseVersionRanges(XElement dependentAssemblyElement)
		{
			var ranges = new List<VersionRange>();

			var bindingRedirectElements = dependentAssemblyElement.Elements().Where(e => e.Name.LocalName == "bindingRedirect");

			foreach (XElement bindingRedirectElement in bindingRedirectElements)
			{
				string newVersion = bindingRedirectElement.Attribute("newVersion").Value;
				// oldVersion must be two versions joined by '-'; without a '-' the second index
				// throws.
				string[] oldVersionParts = bindingRedirectElement.Attribute("oldVersion").Value.Split('-');
				var versionRange = new VersionRange(new AssemblyReferenceVersion(oldVersionParts[0]), new AssemblyReferenceVersion(oldVersionParts[1]),
					new AssemblyReferenceVersion(newVersion));
				ranges.Add(versionRange);
			}

			return ranges;
		}

		private class VersionRange
		{
			public VersionRange(AssemblyReferenceVersion rangeStart, AssemblyReferenceVersion rangeEnd,
				AssemblyReferenceVersion newVersion)
			{
				RangeStart = rangeStart;
				RangeEnd = rangeEnd;
				NewVersion = newVersion;
			}

			public AssemblyReferenceVersion RangeStart { get; private set; }
			public AssemblyReferenceVersion RangeEnd { get; private set; }
			public AssemblyReferenceVersion NewVersion { get; private set; }
		}
	}
}
