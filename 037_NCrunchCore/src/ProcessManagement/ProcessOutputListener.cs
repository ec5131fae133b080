/*
 * Copies a started process's standard output and error into one shared text buffer, and logs each
 * line as detailed output. Each stream is read on its own thread, so both pipes are drained
 * independently. Lines from the two streams are interleaved in arrival order. The process must
 * have been started with both streams redirected, or reading the streams throws here.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Common.Threading;

namespace nCrunch.Core.ProcessManagement
{
    public class ProcessOutputListener
    {
        private StringBuilder _processOutputText;

        public ProcessOutputListener(Process process)
        {
            _processOutputText = new StringBuilder();

            var threadFactory = ServiceLocator.Get<IThreadFactory>();

            var processPrefix = "Process " + process.Id;
            var outputReader = process.StandardOutput;
            var errorReader = process.StandardError;

            new System.Threading.Thread(() => listenToProcessOutput(outputReader, processPrefix)).Start();
            new System.Threading.Thread(() => listenToProcessOutput(errorReader, processPrefix)).Start();
        }

        public string GetProcessOutputText()
        {
            // Takes the same lock as the reader threads, so a snapshot never sees a half-appended
            // line.
            lock (_processOutputText)
                return _processOutputText.ToString();
        }

        private void listenToProcessOutput(StreamReader targetStream, String processPrefix)
        {
            // Any read failure ends that stream's thread silently; text gathered so far is kept.
            try
            {
                while (true)
                {
                    var line = targetStream.ReadLine();
                    // ReadLine returns null at end of stream, which ends the loop once the process
                    // closes the pipe.
                    if (line == null)
                        break;

                    Logger.LogLine(LogVerbosity.Detailed, processPrefix + ": " + line);
                    lock (_processOutputText)
                        _processOutputText.AppendLine(line);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
