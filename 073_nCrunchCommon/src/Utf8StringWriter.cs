/*
 * Reports UTF-8 instead of StringWriter's UTF-16, so writers that read Encoding, such as
 * XmlWriter, declare UTF-8.
 */
using System.IO;
using System.Text;

namespace nCrunch.Common
{
    public class Utf8StringWriter : StringWriter
    {
        public Utf8StringWriter(StringBuilder sb) : base(sb)
        {
        }

        public override Encoding Encoding => Encoding.UTF8;
    }
}
