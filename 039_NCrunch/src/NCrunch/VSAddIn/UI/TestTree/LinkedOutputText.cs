/*
 * Collects output text together with hyperlinks, each recorded as start and end character offsets
 * into that text, and then hands both to a text display. Carriage returns are stripped on every
 * text append, so offsets count only '\n' line endings. A link's offsets are taken from the buffer
 * length at the moment the link is appended, and prepending text shifts every offset along.
 */
using System.Collections.Generic;
using System.Text;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.VSAddIn.UI.TestTree.EmbeddedLinks;
using NCrunch.VSAddIn.UI.TextDisplayControl;

namespace nCrunch.VSAddIn.UI.TestTree
{
    public class LinkedOutputText : ILinkedOutputText
    {
        private readonly StringBuilder textBuffer = new StringBuilder();
        private readonly IList<Hyperlink> linkReferences = new List<Hyperlink>();

        public ILinkedOutputText AppendLineEnding()
        {
            textBuffer.Append('\n');
            return this;
        }

        public ILinkedOutputText AppendText(string text)
        {
            if (text == null)
                return this;
            textBuffer.Append(text.Replace("\r", string.Empty));
            return this;
        }

        public ILinkedOutputText AppendUrlLink(string url)
        {
            return AppendStaticLink(new UrlLink(url));
        }

        public ILinkedOutputText AppendSourceFileNavigationLink(string linkText, FilePath filePath, int lineNumber)
        {
            return AppendStaticLink(new SourceFileNavigationLink(linkText, filePath, lineNumber));
        }

        public ILinkedOutputText AppendStaticLink(IStaticLink link)
        {
            var linkText = link.GetLinkText();
            // Example: with 10 characters buffered and link text "Foo.cs", the link spans offsets
            // 10 to 16. The offsets must be read before the text is appended.
            linkReferences.Add(new Hyperlink(textBuffer.Length, textBuffer.Length + linkText.Length, link));
            textBuffer.Append(linkText);
            return this;
        }

        public ILinkedOutputText PrependText(string text)
        {
            if (text == null)
                return this;

            var cleanedText = text.Replace("\r", string.Empty);
            textBuffer.Insert(0, cleanedText);
            // Both ends move by the prepended length; for example, prepending "Run: " moves a 10
            // to 16 link to 15 to 21.
            linkReferences.Do(link => link.ContentIndexStart += cleanedText.Length);
            linkReferences.Do(link => link.ContentIndexEnd += cleanedText.Length);
            return this;
        }

        public bool HasContextMatching(LinkedOutputText text)
        {
            if (text == null)
                return false;
            // The two are equal only when the text, the link count and, in order, each link's
            // offsets and data all match.
            if (textBuffer.ToString() != text.textBuffer.ToString())
                return false;
            if (linkReferences.Count != text.Hyperlinks.Count)
                return false;
            for (var i = 0; i < linkReferences.Count; i++)
            {
                if (linkReferences[i].ContentIndexStart != text.Hyperlinks[i].ContentIndexStart)
                    return false;
                if (linkReferences[i].ContentIndexEnd != text.Hyperlinks[i].ContentIndexEnd)
                    return false;
                if (!linkReferences[i].LinkData.IsSameAs(text.Hyperlinks[i].LinkData))
                    return false;
            }
            return true;
        }

        public void ApplyToTextDisplay(TextDisplay textDisplay)
        {
            // New Hyperlink objects go to the display, so a later PrependText, which shifts these
            // originals in place, does not move the displayed links.
            var copyOfLinkRefs = new List<Hyperlink>(linkReferences.Count);
            foreach (var linkRef in linkReferences)
                copyOfLinkRefs.Add(new Hyperlink(linkRef.ContentIndexStart, linkRef.ContentIndexEnd, linkRef.LinkData));
            textDisplay.SetContent(textBuffer.ToString(), copyOfLinkRefs);
        }

        public string Text => textBuffer.ToString();

        public IList<Hyperlink> Hyperlinks => linkReferences;
    }
}
