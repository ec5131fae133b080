using System;
using nCrunch.Common.IO;

namespace nCrunch.Common.Logging
{
    public class DebugDumper
    {
        private DirectoryPath _debugPath;

        public DebugDumper()
        {
            // Each instance gets a folder named from its construction time, created up front so
            // that Dump can write into it without checking first.
            _debugPath = DirectoryPath.FromAbsolutePath(String.Format(@"c:\temp\NCrunch\{0:yyyyMMdd hh_mm_ss}\", DateTime.Now));
            _debugPath.EnsureExists();
        }

        public void Dump(string name, string content)
        {
            // The name becomes the file's name inside that folder.
            _debugPath.GetFile(name).WriteContent(content);
        }
    }
}
