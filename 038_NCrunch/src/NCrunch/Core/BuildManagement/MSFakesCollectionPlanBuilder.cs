/*
 * Builds a text file for a built component from the XML content members whose file extension
 * matches a fixed value. CreateCollectionPlanFileForBuiltComponent picks the output path and calls
 * CreateCollectionPlanFileContents. That method parses each matching member and passes each child
 * element with a given name to AddCollectionPlanReferenceLines, which gathers non-empty lines from
 * a matching list file under the element's include name. The groups are then written twice, first
 * as one entry per key and then as one block per key through CreateRefGroupOrder, both sorted by
 * key. The whole text is built in memory and written once at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Core.ProjectItems;

using static aq;

namespace nCrunch.Core.BuildManagement
{
	public class MSFakesCollectionPlanBuilder
	{
		private void CreateCollectionPlanFileContents( SnapshotComponent component, FilePath targetPath )
		{
			var content = new StringBuilder();

			// The directory is created before its absolute path goes into the header text, so the
			// header names a directory that exists.
			DirectoryPath directory = component.LocalBuildOutput.Workspace.Path.GetDirectory( nr( 336067199 ) );
			directory.EnsureExists();

			content.Append( nr( 336067154 ) + directory.AbsolutePath + nr( 336067479 ) );

			// Keyed by each element's include attribute and holding the lines read for it. Both
			// output passes below sort by this key.
			var references = new ListDictionary<string, string>();

			foreach( ContentMember member in component.Members.OfType<ContentMember>().Where( m => m.PhysicalFilePath.FileExtension == nr( 336067199 ) ) )
			{
				// The text comes from the workspace copy found by the member's id, not from the
				// member's own path.
				var document = XDocument.Parse( component.LocalBuildOutput.Workspace.MembersBySnapshotComponentMemberId[member.Id].PhysicalFilePath.ReadContentAsString() );
				
				// Elements are matched by local name, so namespaces are ignored. They are visited
				// in order of an attribute that may be absent, and elements without it sort first
				// with a null key.
				foreach( XElement root in document.Root.Elements().Where( e => e.Name.LocalName == nr( 336067174 ) ).ToList().OrderBy( e => e.Attribute( nr( 336067215 ) )?.Value ) )
				{
					if( root == null )
						continue;

					AddCollectionPlanReferenceLines( component, root, references );
				}
			}

			foreach( var reference in references.OrderBy( i => i.Key ).ToArray() )
				content.Append( nr( 336061662 ) + reference.Key + nr( 336061617 ) );

			content.Append( nr( 336061601 ) );

			// This pass uses the same key ordering as the first one.
			foreach( var dropConfig in references.OrderBy( i => i.Key ).ToArray() )
				CreateRefGroupOrder( content, dropConfig );

			content.Append( nr( 336061582 ) );

			// A parse error or missing attribute throws before this point, so in that case no file
			// is written.
			targetPath.WriteContent( content.ToString() );
		}

		/// <summary>
		/// Builds a list file name from the include attribute, an optional second attribute
		/// followed by a separator, and a suffix. With only the include attribute the name is
		/// include, separator, suffix; with both it is include, separator, attribute, separator,
		/// suffix. A missing file is reported to the error handler and adds nothing.
		/// </summary>
		private static void AddCollectionPlanReferenceLines( SnapshotComponent component, XElement root, ListDictionary<string, string> groups )
		{
			XAttribute referenceComment = root.Attribute( nr( 336062203 ) );

			var referenceComponent = referenceComment == null ? string.Empty : referenceComment.Value + nr( 336065780 );

			// The value is read without a null check, so an element lacking this attribute throws
			// and ends the whole plan build.
			string includeFilename = root.Attribute( nr( 336062185 ) ).Value;

			var filename = component.LocalBuildOutput.Workspace.ReferencedAssemblyStorageDirectory.GetFile( includeFilename + nr( 336065780 ) + referenceComponent + nr( 336062164 ), false );
			if( filename.Exists() )
			{
				ServiceLocator.Get<ILogger>().LogLine( nr( 336062156 ) + filename );

				foreach( string line in filename.ReadContentAsString().SplitByLineEndings().Where( l => l.Length > 0 ) )
					groups.Add( includeFilename, line );

				// Returning here skips the error report that is meant for a missing file.
				return;
			}

			ServiceLocator.Get<IErrorHandler>().LogError( nr( 336062091 ) + includeFilename + nr( 336062044 ) );
		}

		/// <summary>
		/// Appends one block for a group: opening text, then the key wrapped in fixed text, then
		/// one wrapped entry per line in stored order, then closing text.
		/// </summary>
		private static void CreateRefGroupOrder( StringBuilder builder, KeyValuePair<string, IList<string>> pair )
		{
			builder.Append( nr( 336061453 ) );

			builder.Append( nr( 336061896 ) + pair.Key + nr( 336061859 ) );
			builder.Append( nr( 336061849 ) );

			foreach( string value in pair.Value )
			{
				// Each value takes the same closing piece as the key entries written in the first
				// pass.
				builder.Append( nr( 336061804 ) + value + nr( 336061617 ) );
			}

			builder.Append( nr( 336061763 ) );
			builder.Append( nr( 336061759 ) );
		}

		/// <summary>
		/// The plan file sits in the referenced-assembly storage directory, next to the list files
		/// it reads. Its path is logged, then the file is filled and the path returned.
		/// </summary>
		public FilePath CreateCollectionPlanFileForBuiltComponent( SnapshotComponent builtComponent )
		{
			FilePath file = builtComponent.LocalBuildOutput.Workspace.ReferencedAssemblyStorageDirectory.GetFile( nr( 336062461 ), false );

			ServiceLocator.Get<ILogger>().LogLine( nr( 336062429 ) + file );

			CreateCollectionPlanFileContents( builtComponent, file );

			return file;
		}
	}
}
