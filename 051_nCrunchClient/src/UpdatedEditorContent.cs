/*
 * Holds editor text and splits it into lines on first request, caching the array for later reads.
 * The parameterless constructor gives empty content.
 */
using nCrunch.Common;
using System;

namespace nCrunch.Client
{
    [Serializable]
    public class UpdatedEditorContent
    {
        public UpdatedEditorContent(string content)
        {
            Content = content;
        }

        public UpdatedEditorContent()
        {
            Content = String.Empty;
        }

        public string Content { get; protected set; }
        private string[] _splitContent;

        /// <summary>
        /// The split happens once. NumberOfLines reads through here, so it also triggers the split.
        /// </summary>
        public string[] SplitNewContent
        {
            get
            {
                if (_splitContent == null)
                    _splitContent = Content.SplitByLineEndings();

                return _splitContent;
            }
        }

        public int NumberOfLines
        {
            get { return SplitNewContent.Length; }
        }
    }
}
