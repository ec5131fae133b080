/*
 * Records where a link's text starts within the surrounding text, and the link that owns it; only
 * the start index can be changed after construction.
 */
namespace nCrunch.Client.UI.TestTree.EmbeddedLinks
{
    public class LinkSection
    {
	    public LinkSection(int startIndex, string text, IStaticLink owner)
	    {
		    StartIndex = startIndex;
		    Text = text;
		    Owner = owner;
	    }

	    public int StartIndex { get; set; }
		public string Text { get; private set; }
	    public IStaticLink Owner { get; private set; }
    }
}
