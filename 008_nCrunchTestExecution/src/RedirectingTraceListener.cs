/*
 * A trace listener that sends trace output to the given TextWriter, adding nothing beyond
 * TextWriterTraceListener.
 */
using System.Diagnostics;
using System.IO;

namespace nCrunch.TestExecution
{
    public class RedirectingTraceListener : TextWriterTraceListener
    {
        public RedirectingTraceListener(TextWriter writer) : base(writer)
        {
        }
    }
}
