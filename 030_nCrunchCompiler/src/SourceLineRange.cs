/*
 * Maps a code file's 1-based source lines onto marker indexes starting at FileStart.
 */
using System;
using nCrunch.TestExecution;

namespace nCrunch.Compiler
{
    [Serializable]
    public class SourceLineRange
    {
        public int FileStart;
        public int FileEnd;
        public MemberId CodeFileIdentifier;

        public int GetMarkerIndexForSourceLine( int lineNumber )
        {
            return FileStart + lineNumber - 1;
        }
    }
}
