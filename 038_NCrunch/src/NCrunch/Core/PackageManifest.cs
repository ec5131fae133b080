/*
 * Loads an application package manifest from a file and caches its Identity element's Name and
 * Publisher attributes, which the properties read and SetIdentityName edits in memory.
 * AddApplication works on the serialized text, reparses it, and re-caches both attributes. Save
 * writes the current tree back to the same path, and CheckIfTestProjectManifest inspects the
 * Application entries for a test host.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.Core
{
	public class PackageManifest
	{
		private FilePath _Path;
		private XDocument _Doc;
		private XAttribute _NameAttribute;
		private XAttribute _PublisherDisplayNameAttribute;

		/// <summary>
		/// Reads and parses the whole file up front. Only direct children of the root are searched,
		/// and names are matched by local name, so any namespace prefix works. Throws if Identity,
		/// Name or Publisher is missing.
		/// </summary>
		public PackageManifest( FilePath filePath )
		{
			_Path = filePath;
			string str = _Path.ReadContentAsString( null, false );
			_Doc = XDocument.Parse( str );

			XElement sourceDoc = ( from element in _Doc.Root.Elements()
					 where element.Name.LocalName == "Identity"
					 select element ).FirstOrDefault();

			if ( sourceDoc == null )
				throw new Exception( "No Identity element found in " + filePath );

			_NameAttribute = sourceDoc.Attributes().FirstOrDefault( x => x.Name.LocalName == "Name" );

			if ( _NameAttribute == null )
				throw new Exception( "No Identity attribute Name element found in " + filePath );

			_PublisherDisplayNameAttribute = sourceDoc.Attributes().FirstOrDefault( x => x.Name.LocalName == "Publisher" );

			if ( _PublisherDisplayNameAttribute == null )
				throw new Exception( "No Identity attribute Publisher element found in " + filePath );
		}

		public string IdentityName
		{
			get { return _NameAttribute.Value; }
		}

		public string PublisherName
		{
			get { return _PublisherDisplayNameAttribute.Value; }
		}

		public void AddApplication( string id, string executable, string entryPoint )
		{
			var document = _Doc.ToString ();

			// The check is on raw text, so it returns early only when the exact sequence
			// <Application Id="id" already appears.
			if ( document.Contains ( @"<Application Id=""" + id + @"""" ) )
				return;

			// The arguments go into the markup unescaped, and the uap prefix must already be
			// declared in the manifest, or the reparse below throws.
			var newAppNode = string.Format (
				@"<Application Id=""{0}"" Executable=""{1}"" EntryPoint=""{2}""><uap:VisualElements AppListEntry=""none"" DisplayName=""Test Host Application 2"" Square150x150Logo=""Assets\SquareTile150x150.scale-200.jpg"" Square44x44Logo=""Assets\Square44x44Logo.scale-200.jpg"" Description=""hello world"" BackgroundColor=""transparent""><uap:SplashScreen Image=""Assets\SplashScreen.scale-200.jpg"" /></uap:VisualElements></Application>",
				id,
				executable,
				entryPoint
			);

			// With an existing Applications element, the new entry becomes its first child.
			// Otherwise a new Applications wrapper is placed before the closing Package tag.
			if ( document.ContainsCaseInsensitive( "<Applications" ) )
				document = document.Replace ( "<Applications>", @"<Applications>" + newAppNode, StringComparison.CurrentCultureIgnoreCase );
			else
				document = document.Replace ( "</Package>", @"<Applications>" + newAppNode + "</Applications>" + "</Package>", StringComparison.CurrentCultureIgnoreCase );

			// reload document
			_Doc = XDocument.Parse ( document );

			// Reparsing creates new attribute objects, so the cached fields must be refreshed.
			// Otherwise SetIdentityName would edit a discarded tree. First is used because the
			// constructor already validated these nodes.
			XElement identity = _Doc.Root.Elements().First( e => e.Name.LocalName == "Identity" );
			_NameAttribute = identity.Attributes().First( x => x.Name.LocalName == "Name" );
			_PublisherDisplayNameAttribute = identity.Attributes().First( x => x.Name.LocalName == "Publisher" );
		}

		/// <summary>
		/// Changes only the in-memory tree, so call Save to persist it.
		/// </summary>
		public void SetIdentityName( string newIdentity )
		{
			_NameAttribute.Value = newIdentity;
		}

		public string Content
		{
			get { return _Doc.ToString(); }
		}

		public void Save()
		{
			// XDocument.ToString omits the XML declaration, so the saved file has none.
			_Path.WriteContent( _Doc.ToString(), encoding: null);
		}

        public bool CheckIfTestProjectManifest()
        {
            var sourceDoc = ( from element in _Doc.Root.Elements()
                 where element.Name.LocalName == "Applications"
                 select element ).FirstOrDefault();

            if ( sourceDoc == null )
                return false;

            // Returns false when there is no Applications element. An Id of "TestHost.exe"
            // lowercases to "testhost.exe" and matches, so the result is true.
            return sourceDoc.Elements().Any( y => IsTestApplicationElement( y ) );
        }

        private bool IsTestAppEntry( XElement y )
        {
            var attribute = y.Attributes().FirstOrDefault( z => z.Name.LocalName == "Id" );

            if ( attribute == null )
                return false;

            var id = attribute.Value.ToLower();

            return id == "testframework.exe" || id == "testhost.exe";
        }

        private bool IsTestApplicationElement( XElement y )
        {
            if ( y.Name.LocalName.ToLower() != "application" )
                return false;

            return IsTestAppEntry( y );
        }
	}
}
