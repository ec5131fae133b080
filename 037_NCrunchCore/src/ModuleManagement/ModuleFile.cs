/*
 * Reads a module descriptor XML file into an object. The private constructor parses the whole
 * document eagerly, so Parse either returns a fully populated instance or throws. The root must be
 * CrunchModule with an AssemblyFile child. RequiredFrameworkVersion, SupportedVisualStudioVersions
 * and any number of ModuleTypes children are optional. Children are found by local name, so XML
 * namespaces on them are ignored. The loader later uses these properties to decide whether to load
 * the module and which types to instantiate from its assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;

namespace nCrunch.Core.ModuleManagement
{
    public class ModuleFile
    {        
        public static ModuleFile Parse(FilePath moduleFilePath)
        {
            return new ModuleFile( moduleFilePath );
        }        

        private ModuleFile( FilePath moduleFilePath )
        {
            ModuleTypes = new List<string>();

            // The whole file is read as UTF-8 and parsed at once; malformed XML surfaces as an
            // exception from XDocument.Parse rather than as a ModuleLoadException.
            var document = XDocument.Parse( moduleFilePath.ReadContentAsString( Encoding.UTF8 ) );
            var root = document.Root;
            
            if ( root == null || !root.Name.LocalName.CompareCaseInsensitive( "CrunchModule" ) )
                throw new ModuleLoadException( "No CrunchModule element found in XML document" );

            var assemblyElement = root.Elements().FirstOrDefault( e => e.Name.LocalName.CompareCaseInsensitive( "AssemblyFile" ) );
            if ( assemblyElement == null )
                throw new ModuleLoadException( "No AssemblyFile element found in XML document" );

            var requiredFrameworkVersionElement = root.Elements().FirstOrDefault( e => e.Name.LocalName.CompareCaseInsensitive( "RequiredFrameworkVersion" ) );
            // Without this element the module is marked DotNetCore, which the loader treats as
            // needing no installed-framework check.
            if ( requiredFrameworkVersionElement != null )
                RequiredFrameworkVersion = parseRequiredFrameworkVersion( requiredFrameworkVersionElement.Value );
            else
                RequiredFrameworkVersion = DotNetClassicFrameworkVersion.DotNetCore;

            var supportedVisualStudioVersionsElement = root.Elements().FirstOrDefault( e => e.Name.LocalName.CompareCaseInsensitive( "SupportedVisualStudioVersions" ) );
            // When the element is absent, SupportedVisualStudioVersions stays null, which the
            // loader reads as no IDE restriction.
            if ( supportedVisualStudioVersionsElement != null )
                SupportedVisualStudioVersions = parseVisualStudioVersions( supportedVisualStudioVersionsElement.Value );

            // Each ModuleTypes element contributes its entire text as one type name; repeated
            // elements add more names, and none leaves the list empty.
            foreach ( var element in root.Elements().Where( e => e.Name.LocalName.CompareCaseInsensitive( "ModuleTypes" ) ) )
            {
                ModuleTypes.Add(element.Value);
            }

            string assemblyFilePath = assemblyElement.Value;
            // The assembly path is resolved relative to the descriptor's own directory, not the
            // process working directory.
            AssemblyFile = moduleFilePath.Directory.GetFile( assemblyFilePath );
        }

        private DotNetClassicFrameworkVersion parseRequiredFrameworkVersion( string versionSpecifier )
        {
            var resolver = new FrameworkVersionResolver();

            return resolver.ParseFrameworkVersion(versionSpecifier);
        }

        private IList<IDEVersion> allVisualStudioVersions => ((IDEVersion[])Enum.GetValues( typeof(IDEVersion) )).Cast<IDEVersion>().ToList();

        /// <summary>
        /// Splits a comma list such as "Rider, 2019+". Entries containing "rider" are parsed as
        /// written; others get a "VS" prefix, so "2019+" becomes "VS2019", parsed
        /// case-insensitively, and its trailing "+" also adds every IDEVersion value greater than
        /// it. Entries that fail to parse are dropped silently, so an all-invalid list yields an
        /// empty array that matches no IDE version in the loader.
        /// </summary>
        private IDEVersion[] parseVisualStudioVersions( string versionSpecifier )
        {
            var versionStrings = versionSpecifier.Split( ',' );
            var resultList = new List<IDEVersion>();

            foreach ( var versionString in versionStrings )
            {
                var version = versionString.Trim();
                var atLeastVersion = false;

                if ( version.EndsWith( "+" ) )
                {
                    version = version.TrimEnd( '+' );
                    atLeastVersion = true;
                }

                try
                {
                    var value = (IDEVersion)Enum.Parse(typeof (IDEVersion), (version.ToLowerInvariant().Contains("rider") ? "" : "VS") + version, true);
                    resultList.Add( value );

                    if ( atLeastVersion )
                        resultList.AddRange( allVisualStudioVersions.Where( v => v > value ) );
                }
                catch
                {
                    continue;
                }
            }

            return resultList.ToArray();
        }

        public IDEVersion[] SupportedVisualStudioVersions { get; private set; }

        public DotNetClassicFrameworkVersion RequiredFrameworkVersion { get; private set; }

        public FilePath AssemblyFile { get; private set; }

        public List<string> ModuleTypes { get; private set; }
    }
}
