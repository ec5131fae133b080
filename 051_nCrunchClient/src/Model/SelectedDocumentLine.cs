/*
 * Identifies a line in a document by file path and 1-based line number, with LineIndex giving the
 * 0-based form. Equality and hashing use both values, so equal instances hash alike.
 */
using System;
using nCrunch.Common.IO;

namespace nCrunch.Client.Model.CodeCoverage.UI
{
	[Serializable]
	public class SelectedDocumentLine
	{
		public SelectedDocumentLine(FilePath documentFilePath, int lineNumber)
		{
			DocumentFilePath = documentFilePath;
			LineNumber = lineNumber;
		}

		public FilePath DocumentFilePath { get; set; }
		public int LineNumber { get; set; }
		public int LineIndex => LineNumber - 1;

		public override int GetHashCode()
		{
			return DocumentFilePath.GetHashCode() ^ LineNumber.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			var target = (SelectedDocumentLine) obj;
			if (target == null)
				return false;

			return DocumentFilePath.Equals(target.DocumentFilePath) && LineNumber == target.LineNumber;
		}

		public override string ToString()
		{
			return DocumentFilePath + ":" + LineNumber;
		}
	}
}
