/*
 * Trace listener that forwards Write and WriteLine to a TextWriter supplied at construction and
 * applies the base class's indentation. Writes are skipped when the writer is null, and are
 * dropped if the writer has already been disposed.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace nCrunch.TestExecution
{
    public class RedirectingTraceListener : TraceListener
    {
        private TextWriter _writer;

        public RedirectingTraceListener(TextWriter writer)
        {
            _writer = writer;
        }

        public override void Write(string text)
        {
            if (_writer == null)
                return;

            // Indents before the first text written after a completed line.
            if (NeedIndent)
                WriteIndent();

            try
            {
                _writer.Write(text);
            }
            catch (ObjectDisposedException)
            {
                //Silently ignore
            }
        }

        public override void WriteLine(string text)
        {
            if (_writer == null)
                return;

            if (NeedIndent)
                WriteIndent();

            try
            {
                _writer.WriteLine(text);
                // Set only after the line has been written successfully, so the next write starts
                // indented.
                NeedIndent = true;
            }
            catch (ObjectDisposedException)
            {
                //Silently ignore
            }
        }
    }
}
