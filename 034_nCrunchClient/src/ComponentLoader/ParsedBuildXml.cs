/*
 * Parses build XML text once, then reads three facts from the root element on demand: a tools
 * framework version, the Project values of top-level import-like elements, and candidate task
 * assembly file names from top-level UsingTask elements. The three computed properties each fill a
 * field on first read, so later reads return that same cached value or list instance. If the text
 * fails to parse, the constructor reinterprets it and parses it again.
 */
using System.Linq;
using nCrunch.Common;
using nCrunch.Compiler;

namespace nCrunch.Client.ComponentLoader
{
	public class ParsedBuildXml
	{
		private readonly System.Xml.Linq.XDocument doc;
		private FrameworkVersion? cachedToolsVersion;
		private System.Collections.Generic.List<string> cachedImportExpressions;
		private System.Collections.Generic.IList<string> cachedPossibleUsedTaskFiles;
		private readonly FrameworkVersion defaultToolsVersion;

		public ParsedBuildXml(BuildXml buildXml, FrameworkVersion defaultFrameworkVersion)
		{
			this.defaultToolsVersion = defaultFrameworkVersion;

			try
			{
				this.doc = System.Xml.Linq.XDocument.Parse(buildXml.Xml);
				return;
			}
			catch (System.Xml.XmlException)
			{
				// Only reached when the first parse throws XmlException: the string's UTF-8 bytes
				// are decoded as UTF-16 and parsed once more, and an exception from this second
				// parse leaves the constructor.
				var utf8decodedUnicodeString = System.Text.Encoding.Unicode.GetString(System.Text.Encoding.UTF8.GetBytes(buildXml.Xml));
				this.doc = System.Xml.Linq.XDocument.Parse(utf8decodedUnicodeString);
			}
		}

		public FrameworkVersion ToolsVersion
		{
			get
			{
				if (!cachedToolsVersion.HasValue)
					cachedToolsVersion = GetUsedFrameworkVersion();

				return cachedToolsVersion.Value;
			}
		}

		public System.Collections.Generic.IList<string> PossibleUsedTaskFiles
		{
			get
			{
				if (cachedPossibleUsedTaskFiles == null)
					CachePossibleUsedTaskFiles();

				return cachedPossibleUsedTaskFiles;
			}
		}

		public System.Collections.Generic.List<string> ImportExpressions
		{
			get
			{
				if (cachedImportExpressions == null)
					CacheImportExpressions();

				return cachedImportExpressions;
			}
		}

		public FrameworkVersion DefaultFrameworkVersion => this.defaultToolsVersion;

		/// <summary>
		/// Only "4.0", "12.0" and "15.0" are mapped; a missing attribute or any other value, such
		/// as "14.0", falls back to the default given to the constructor.
		/// </summary>
		private FrameworkVersion GetUsedFrameworkVersion()
		{
			var versionAttribute = doc.Root.Attributes().FirstOrDefault(a => a.Name == "ToolsVersion");

			if (versionAttribute == null)
				return this.defaultToolsVersion;

			if (versionAttribute.Value == "4.0")
				return FrameworkVersion.V4;

			if (versionAttribute.Value == "12.0" || versionAttribute.Value == "15.0")
				return FrameworkVersion.V12;

			return this.defaultToolsVersion;
		}

		private void CacheImportExpressions()
		{
			this.cachedImportExpressions = new System.Collections.Generic.List<string>();

			// "Import" and "Project" are compared as full names, so they match only elements
			// without a namespace, while ImportGroup matches by local name in any namespace. Only
			// direct children of the root are scanned, so for an ImportGroup its own Project
			// attribute is read, not those of its children.
			var rootProjectOrImports = doc.Root.Elements().Where(e =>
				e.Name == "Import" ||
				e.Name.LocalName == "ImportGroup" ||
				e.Name == "Project");

			foreach (var rootProjectOrImport in rootProjectOrImports)
			{
				var projectAttr = rootProjectOrImport.Attribute("Project");
				if (projectAttr != null)
				{
					var projectAttributeValue = projectAttr.Value;
					if (!projectAttributeValue.IsEmptyOrNull())
						cachedImportExpressions.Add(projectAttributeValue);
				}
			}
		}

		private void CachePossibleUsedTaskFiles()
		{
			this.cachedPossibleUsedTaskFiles = new System.Collections.Generic.List<string>();

			// Only direct children of the root are scanned, and elements with a missing or empty
			// AssemblyFile add nothing.
			var rootUsingTasks = doc.Root.Elements().Where(e => e.Name.LocalName == "UsingTask" && e.Parent.Name.LocalName != "Target");

			foreach (var rootUsingTask in rootUsingTasks)
			{
				var assemblyFileAttribute = rootUsingTask.Attribute("AssemblyFile");
				if (assemblyFileAttribute != null)
				{
					var assemblyFile = assemblyFileAttribute.Value;
					if (!assemblyFile.IsEmptyOrNull())
						CachePossibleUsedTaskFiles(assemblyFile);
				}
			}
		}

		/// <summary>
		/// For "Tasks.DLL, Version=1.0" the text after the comma is dropped and "Tasks.DLL" is
		/// added once, keeping its casing; for "Tasks" both "Tasks.dll" and "Tasks.exe" are added.
		/// </summary>
		private void CachePossibleUsedTaskFiles(string assemblyFile)
		{
			// If assemblyFile contains com.foo.bar,1.0.0.0 then we need to remove the latter bit
			var commaPosition = assemblyFile.IndexOf(',');
			if (commaPosition >= 0)
				assemblyFile = assemblyFile.Substring(0, commaPosition);

			var lowerCaseAssemblyFile = assemblyFile.ToLower();
			if (lowerCaseAssemblyFile.EndsWith(".dll") || lowerCaseAssemblyFile.EndsWith(".exe"))
			{
				this.cachedPossibleUsedTaskFiles.Add(assemblyFile);
				return;
			}

			// Without an extension, both the dll and the exe variant are possible.
			this.cachedPossibleUsedTaskFiles.Add(assemblyFile + ".dll");
			this.cachedPossibleUsedTaskFiles.Add(assemblyFile + ".exe");
		}
	}
}
