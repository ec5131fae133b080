/*
 * Reads an XML module descriptor and exposes the Visual Studio versions it supports and the
 * assembly it loads. Instances come only from Parse. The private constructor validates the
 * document, throwing ModuleLoadException when the root isn't named Module or either required child
 * is absent. It then fills both fields through private setters, so neither changes after
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.TestExecution;

namespace nCrunch.VSAddIn.ModuleManagement
{
    public class ModuleFile
    {
        private VisualStudioVersion[] supportedVisualStudioVersions;
        private FilePath assemblyFile;

        /// <summary>
        /// Element names are matched case-insensitively on their local name only, so XML namespaces
        /// are ignored, and errors from XDocument.Load reach the caller unchanged.
        /// </summary>
        private ModuleFile(FilePath filePath)
        {
            var document = XDocument.Load(filePath.AbsolutePath);
            var rootNode = document.Root;

            if (rootNode == null || !rootNode.Name.LocalName.CompareCaseInsensitive("Module"))
            {
                throw new ModuleLoadException("The module file element is missing a root node named 'module'.");
            }

            // Only the first matching child of each kind is used, and any later duplicates are
            // ignored.
            var supportedVsVersionsNode = rootNode.Elements().FirstOrDefault(a => a.Name.LocalName.CompareCaseInsensitive("SupportedVSVersions"));
            var loadModuleNode = rootNode.Elements().FirstOrDefault(a => a.Name.LocalName.CompareCaseInsensitive("LoadModule"));

            if (supportedVsVersionsNode == null)
            {
                throw new ModuleLoadException("The module does not specify any supported Visual Studio versions (node SupportedVSVersions is missing)");
            }

            if (loadModuleNode == null)
            {
                throw new ModuleLoadException("The module file element does not specify any child modules to load. No point insalling it!");
            }

            SetSupportedVisualStudioVersions(ParseSupportedVSNode(supportedVsVersionsNode.Value));
            // The LoadModule text is resolved against the directory that holds the module file, so
            // a bare file name refers to an assembly beside the descriptor.
            SetAssemblyFile(filePath.Directory.GetFile(loadModuleNode.Value, false));
        }

        public static ModuleFile Parse(FilePath moduleFilePath)
        {
            return new ModuleFile(moduleFilePath);
        }

        private IList<VisualStudioVersion> GetAllVisualStudioVersions()
        {
            return Enum.GetValues(typeof(VisualStudioVersion)).Cast<VisualStudioVersion>().ToList();
        }

        /// <summary>
        /// Splits on commas, trims each token, prefixes it with VisualStudio and parses it
        /// case-insensitively. A trailing + also appends every enum member greater than the parsed
        /// one. For example, ' 2012+ ' becomes '2012', parses as VisualStudio2012 if that member
        /// exists, then adds all higher members. Overlapping tokens can add a value twice.
        /// </summary>
        private VisualStudioVersion[] ParseSupportedVSNode(string nodeValue)
        {
            var versionTokens = nodeValue.Split(',');
            var result = new List<VisualStudioVersion>();

            foreach (var versionToken in versionTokens)
            {
                var token = versionToken.Trim();

                bool supportAllVersionsAfter = false;

                if (token.EndsWith("+"))
                {
                    token = token.TrimEnd('+');
                    supportAllVersionsAfter = true;
                }


                // Tokens that name no member, including empty ones from stray commas, are silently
                // dropped, so a list with no valid token yields an empty array instead of an
                // error.
                try
                {
                    var versionValue = (VisualStudioVersion)Enum.Parse(typeof(VisualStudioVersion), "VisualStudio" + token, true);
                    
                    result.Add(versionValue);

                    if (supportAllVersionsAfter)
                    {
                        result.AddRange(GetAllVisualStudioVersions().Where(v => v > versionValue));
                    }
                }
                catch
                {
                }
            }

            return result.ToArray();
        }

        public VisualStudioVersion[] SupportedVisualStudioVersions
        {
            get { return supportedVisualStudioVersions; }
        }

        private void SetSupportedVisualStudioVersions(VisualStudioVersion[] value)
        {
            supportedVisualStudioVersions = value;
        }

        public FilePath AssemblyFile
        {
            get { return assemblyFile; }
        }

        private void SetAssemblyFile(FilePath value)
        {
            assemblyFile = value;
        }
    }
}
