/*
 * Tracks a link's data and its half-open content range [ContentIndexStart, ContentIndexEnd) within
 * the displayed text, and can split that range in two.
 */
namespace NCrunch.VSAddIn.UI.TextDisplayControl
{
    using nCrunch.VSAddIn.UI.TestTree.EmbeddedLinks;

    public partial class Hyperlink
    {
        private IStaticLink linkData;
        private int contentIndexStart;
        private int contentIndexEnd;

        public IStaticLink LinkData => linkData;

        private void setLinkData(IStaticLink newLinkData)
        {
            linkData = newLinkData;
        }

        public int ContentIndexStart
        {
            get => contentIndexStart;
            set => contentIndexStart = value;
        }

        public int ContentIndexEnd
        {
            get => contentIndexEnd;
            set => contentIndexEnd = value;
        }

        /// <summary>
        /// Example: a link over 10 to 20 split at 14 becomes 10 to 14. The method returns a new
        /// link over 14 to 20 that shares the same link data.
        /// </summary>
        public Hyperlink SplitReturningSecond(int contentSplitIndex)
        {
            var currentEnd = ContentIndexEnd;
            var offsetToSplit = contentSplitIndex - ContentIndexStart;
            ContentIndexEnd = ContentIndexStart + offsetToSplit;

            return new Hyperlink(ContentIndexStart + offsetToSplit, currentEnd, LinkData);
        }

        public bool Contains(int contentIndex)
        {
            // The end index is exclusive, which matches the split: a boundary index belongs only
            // to the second part.
            return (ContentIndexStart <= contentIndex) && (ContentIndexEnd > contentIndex);
        }
    }
}
