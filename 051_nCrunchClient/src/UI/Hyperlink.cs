/*
 * Serializable link that covers a half-open range of content positions, from ContentIndexStart up
 * to but not including ContentIndexEnd, and can be split or copied.
 */
using System;
using nCrunch.Client.UI.TestTree.EmbeddedLinks;

namespace nCrunch.Client.UI
{
    [Serializable]
    public class Hyperlink
    {
        public Hyperlink(int contentIndexStart, int contentIndexEnd, IStaticLink linkData)
        {
            LinkData = linkData;

            ContentIndexStart = contentIndexStart;
            ContentIndexEnd = contentIndexEnd;
        }

        public IStaticLink LinkData { get; private set; }

        public int ContentIndexStart { get; set; }

        public int ContentIndexEnd { get; set; }

        /// <summary>
        /// Cuts this link at contentSplitIndex and returns the tail. Example: start 10, end 20,
        /// split 14 leaves this link at 10 to 14 and returns a new link from 14 to 20 with the same
        /// LinkData.
        /// </summary>
        public Hyperlink SplitReturningSecond(int contentSplitIndex)
        {
            var originalEnd = ContentIndexEnd;
            var offset = contentSplitIndex- ContentIndexStart;

            ContentIndexEnd = ContentIndexStart + offset;

            return new Hyperlink(ContentIndexStart + offset, originalEnd, LinkData);
        }

        public bool Contains(int contentIndex)
        {
            // The end is exclusive, so index 20 lies outside a 10-to-20 link.
            return ContentIndexStart <= contentIndex && ContentIndexEnd > contentIndex;
        }

        public Hyperlink Clone()
        {
            return new Hyperlink(ContentIndexStart, ContentIndexEnd, LinkData);
        }
    }
}
