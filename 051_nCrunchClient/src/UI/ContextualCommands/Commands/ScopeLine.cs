/*
 * Serializable value that pairs a document path with a line index. Both are fixed at construction
 * and are read-only afterwards.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    [Serializable]
    public class ScopeLine
    {
        public ScopeLine(FilePath documentPath, int lineIndex)
        {
            DocumentFilePath = documentPath;
            LineIndex = lineIndex;
        }

        public FilePath DocumentFilePath { get; }
        public int LineIndex { get; }
    }
}
