/*
 * A serialisable link that opens a URL when selected; the single-argument constructor also uses
 * the URL as the display text.
 */
using System;

namespace nCrunch.Client.UI.TestTree.EmbeddedLinks
{
	[Serializable]
	public class UrlLink : IStaticLink
	{
		private readonly string _displayText;
		private readonly string _url;

		public UrlLink(string url)
		{
			_url = url;
			_displayText = url;
		}

		public UrlLink(string displayText, string url)
		{
			_url = url;
			_displayText = displayText;
		}

		public string GetLinkText() => _displayText;

        public void SelectLink() => UrlOpenerHelper.OpenUrl(_url);

        public bool IsSameAs(IStaticLink linkData)
        {
	        if (!(linkData is UrlLink))
		        return false;

			// Only the URL is compared; the display text does not affect equality.
			return ((UrlLink) linkData)._url == _url;
        }
    }
}
