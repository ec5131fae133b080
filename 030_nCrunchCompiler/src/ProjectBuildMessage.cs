using System;
using nCrunch.Common.IO;

namespace nCrunch.Compiler
{
    /// <summary>
    /// An error or warning reported by a build, with the source position it points at when it has
    /// one. Note carries extra text NCrunch adds about the message.
    /// </summary>
    [Serializable]
    public class ProjectBuildMessage
    {
        public string MessageText { get; set; }
        public FilePath FilePath { get; set; }
        public int LineNumber { get; set; }
        public int ColumnNumber { get; set; }
        public FilePath ProjectFilePath { get; set; }
        public string Note { get; set; }

        public override string ToString()
        {
            if (FilePath == null)
                return MessageText;

            return FilePath + " (" + LineNumber + ", " + ColumnNumber + "): " + MessageText;
        }
    }
}
