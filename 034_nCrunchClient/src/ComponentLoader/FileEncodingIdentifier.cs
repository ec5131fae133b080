/*
 * Detects a file's text encoding by letting a StreamReader check the file's bytes for a byte-order
 * mark. A missing file or any read failure gives Encoding.Default.
 */
using System;
using System.IO;
using System.Text;
using nCrunch.Common.IO;

namespace nCrunch.Client.ComponentLoader
{
    public class FileEncodingIdentifier : IFileEncodingIdentifier
    {
        public Encoding IdentifyFileEncoding( FilePath filePath )
        {
            if ( !filePath.Exists() )
                return Encoding.Default;

            try
            {
                var content = filePath.ReadContentAsBinary();

                using ( var reader = new StreamReader( new MemoryStream( content ), true ) )
                {
                    // CurrentEncoding only reflects detection once the reader has read, so the
                    // content is consumed first.
                    reader.ReadToEnd();

                    var encoding = reader.CurrentEncoding;

                    if ( encoding.Equals( Encoding.UTF8 ) )
                    {
                        // A UTF-8 result is reported as ASCII for an empty file or a first byte
                        // below 239. For example, a file starting with byte 65 gives ASCII.
                        if ( content.Length == 0 || content[ 0 ] < 239 )
                            encoding = Encoding.ASCII;
                    }

                    return encoding;
                }
            }
            catch ( Exception )
            {
                return Encoding.Default;
            }
        }
    }
}
