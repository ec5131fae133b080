/*
 * A serialisable link that publishes a request to jump to a file position, made up of the file
 * path, line and column, when selected.
 */
using System;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.Client.UI.TestTree.EmbeddedLinks
{
    [Serializable]
    public class SourceFileNavigationLink : IStaticLink 
	{
		private readonly string _linkText;
		private readonly FilePath _filePath;
		private readonly int _lineNumber;
		private readonly int _columnNumber;

		public SourceFileNavigationLink(string linkText, FilePath filePath, int lineNumber, int columnNumber)
	    {
		    _columnNumber = columnNumber;
		    _lineNumber = lineNumber;
		    _filePath = filePath;
		    _linkText = linkText;
	    }

	    public string GetLinkText() => _linkText;

        public void SelectLink() => EventRouter.Publish(new JumpToDocumentLineRequestedEvent(_filePath, _lineNumber, _columnNumber));

        public bool IsSameAs(IStaticLink linkData)
        {
	        if (!(linkData is SourceFileNavigationLink))
		        return false;

	        var sourceFileNavigationLink = (SourceFileNavigationLink)linkData;
	        // Equality uses only the link text, so two links with the same text but different
	        // targets count as the same.
	        return sourceFileNavigationLink._linkText == _linkText;
        }
    }
}
