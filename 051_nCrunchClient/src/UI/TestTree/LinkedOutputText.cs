/*
 * Accumulates output text with embedded hyperlinks, recording each link as a character range over
 * the text it appended. Carriage returns are stripped from incoming text and line endings are
 * appended as "\n". Prepending text shifts every range so the links stay aligned.
 */
using nCrunch.Client.Model;
using nCrunch.Client.UI.TestTree.EmbeddedLinks;
using System;
using System.Collections.Generic;
using System.Text;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;

namespace nCrunch.Client.UI.TestTree
{
	/// <summary>
	/// A snapshot pair of text and link ranges produced by GetLinkedContent.
	/// </summary>
	public class LinkedOutputContent
	{
		public LinkedOutputContent(string text, List<Hyperlink> hyperlinks)
		{
			Text = text;
			Hyperlinks = hyperlinks;
		}

		public string Text { get; private set; }

		public List<Hyperlink> Hyperlinks { get; private set; }
	}

	[Serializable]
	public class LinkedOutputText : ILinkedOutputText
	{
		private StringBuilder _text = new StringBuilder();
		private readonly List<Hyperlink> _hyperlinks = new List<Hyperlink>();

		public ILinkedOutputText AppendLineEnding()
		{
			_text.Append("\n");
			return this;
		}

		public ILinkedOutputText AppendText(string text)
		{
			if (text == null) return this;
			_text.Append(text.Replace("\r",""));
			return this;
		}

		public ILinkedOutputText AppendUrlLink(string url)
		{
			return AppendStaticLink(new UrlLink(url));
		}

		public ILinkedOutputText AppendSourceFileNavigationLink(string linkText, FilePath filePath, int lineNumber, int columnNumber)
		{
			return AppendStaticLink(new SourceFileNavigationLink(linkText, filePath, lineNumber, columnNumber));
		}

		public ILinkedOutputText AppendStaticLink(IStaticLink link)
		{
			string linkText = link.GetLinkText();
			// The range starts at the current length and ends after the link text. With "ab"
			// already present, link text "xyz" is recorded as 2 to 5.
			_hyperlinks.Add(new Hyperlink(_text.Length, _text.Length + linkText.Length, link));
			_text.Append(linkText);
			return this;
		}

		public ILinkedOutputText PrependText(string text)
		{
			if (text == null) return this;
			var dispText = text.Replace("\r", "");
			_text.Insert(0, dispText);
			// Both ends move by the inserted length, so prepending "> " moves a link at 2 to 5 to
			// 4 to 7.
			_hyperlinks.Do(l => l.ContentIndexStart+=dispText.Length);
			_hyperlinks.Do(l => l.ContentIndexEnd+=dispText.Length);
			return this;
		}

		/// <summary>
		/// Links are compared position by position, so the same links in a different order do not
		/// match.
		/// </summary>
		public bool HasContextMatching(LinkedOutputText text)
		{
			if (text == null) return false;

			if (_text.ToString() != text._text.ToString()) return false;

			if (_hyperlinks.Count != text.Hyperlinks.Count) return false;

			for (int i = 0; i < _hyperlinks.Count; i++)
			{
				if (_hyperlinks[i].ContentIndexStart != text.Hyperlinks[i].ContentIndexStart) return false;
				if (_hyperlinks[i].ContentIndexEnd != text.Hyperlinks[i].ContentIndexEnd) return false;

				if (!_hyperlinks[i].LinkData.IsSameAs(text.Hyperlinks[i].LinkData)) return false;
			}

			return true;
		}

		public LinkedOutputContent GetLinkedContent()
		{
			// The snapshot gets its own list and Hyperlink instances, separate from this object's
			// live list.
			var hyperLinksCopy = new List<Hyperlink>(_hyperlinks.Count);

			foreach (var link in _hyperlinks)
				hyperLinksCopy.Add(new Hyperlink(link.ContentIndexStart, link.ContentIndexEnd, link.LinkData)); 

			return new LinkedOutputContent(_text.ToString(), hyperLinksCopy);
		}

		public string Text => _text.ToString();

		/// <summary>
		/// Returns the live list, not a copy, unlike GetLinkedContent.
		/// </summary>
		public List<Hyperlink> Hyperlinks => _hyperlinks;
	}
}
