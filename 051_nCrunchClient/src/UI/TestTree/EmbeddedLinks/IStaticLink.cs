/*
 * Supplies link text, acts when the link is selected, and compares itself to another link.
 */
namespace nCrunch.Client.UI.TestTree.EmbeddedLinks
{
	public interface IStaticLink
	{
		string GetLinkText();

		void SelectLink();

		bool IsSameAs(IStaticLink linkData);
	}
}
