/*
 * Runs an MSBuild process under one overall timeout and turns the outcome into an
 * MSBuildInvocationResult. Standard output and standard error are drained by two background reader
 * threads. Invoke waits on the process and both readers against the same stopwatch, then checks
 * for a timeout, a capture failure and a non-zero exit code, in that order. Cleanup always runs:
 * it stops collecting, kills a process that is still running, closes the streams and gives the
 * readers a fresh three-second budget. Stdout text followed by stderr text becomes the trace
 * output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using nCrunch.Common;

namespace nCrunch.Core.PlatformTypes.DotNetCore
{
    public class MSBuildCommandProcess
    {
        public MSBuildInvocationResult Invoke(ProcessStartInfo startInfo, int timeoutMilliseconds = 600000)
        {
            var result = new MSBuildInvocationResult();
            var overallTiming = Stopwatch.StartNew();
            var process = new Process { StartInfo = startInfo };
            OutputReader outputReader = null;
            OutputReader errorReader = null;
            var processStarted = false;
            try
            {
                processStarted = process.Start();

                outputReader = new OutputReader(process.StandardOutput);
                errorReader = new OutputReader(process.StandardError);

                // All three waits share one budget. With the default 600000 ms, a process that
                // takes 590000 ms leaves the two readers only the remaining 10000 ms between them.
                var processExited = process.WaitForExit(remainingMilliseconds(overallTiming, timeoutMilliseconds));
                var outputFinished = outputReader.Wait(remainingMilliseconds(overallTiming, timeoutMilliseconds));
                var errorFinished = errorReader.Wait(remainingMilliseconds(overallTiming, timeoutMilliseconds));

                // Only the first matching problem is reported: a timeout hides any capture
                // failure, and a capture failure hides the exit code.
                if (!processExited || !outputFinished || !errorFinished)
                    fail(result, "The msbuild command or its output streams exceeded the timeout of " + timeoutMilliseconds + "ms.");
                else if (outputReader.Failure != null || errorReader.Failure != null)
                    fail(result, "Unable to capture msbuild output: " + (outputReader.Failure ?? errorReader.Failure).Message);
                else if (process.ExitCode != 0)
                    fail(result, "The msbuild command returned exit code " + process.ExitCode + ": \"" + startInfo.FileName + "\" " + startInfo.Arguments);
            }
            catch (Exception e)
            {
                fail(result, "Unable to execute the msbuild command: " + e.Message);
            }
            finally
            {
                var cleanupTiming = Stopwatch.StartNew();
                outputReader?.StopCollecting();
                errorReader?.StopCollecting();
                try
                {
                    // The kill only happens when the process is still running, for example after a
                    // timed-out wait or an exception. A process that exited on its own is left
                    // alone.
                    if (processStarted && !process.HasExited)
                    {
                        process.Kill();
                        if (!process.WaitForExit(remainingMilliseconds(cleanupTiming, 3000)))
                            fail(result, "The msbuild process did not exit during cleanup.");
                    }
                }
                catch (Exception e)
                {
                    fail(result, "Unable to terminate the msbuild process: " + e.Message);
                }
                // The readers have already stopped collecting, so any text read from here on is
                // discarded. The streams are closed before the final join on each reader thread.
                closeReader(outputReader, result);
                closeReader(errorReader, result);
                if (outputReader != null && !outputReader.Wait(remainingMilliseconds(cleanupTiming, 3000)))
                    fail(result, "The stdout reader did not finish during cleanup.");
                if (errorReader != null && !errorReader.Wait(remainingMilliseconds(cleanupTiming, 3000)))
                    fail(result, "The stderr reader did not finish during cleanup.");
                // Read even after a failure, so partial output is still returned. A null reader
                // adds empty text.
                result.TraceOutput = outputReader?.Text + errorReader?.Text;
                process.Dispose();
            }

            return result;
        }

        private static int remainingMilliseconds(Stopwatch timer, int timeoutMilliseconds)
        {
            // Clamped at zero so an exhausted budget becomes a zero-length wait. A negative value
            // would mean an infinite wait (-1) or be rejected by Join and WaitForExit.
            return (int)Math.Max(0, timeoutMilliseconds - timer.ElapsedMilliseconds);
        }

        private static void closeReader(OutputReader reader, MSBuildInvocationResult result)
        {
            try
            {
                reader?.Close();
            }
            catch (Exception e)
            {
                fail(result, "Unable to close an msbuild output stream: " + e.Message);
            }
        }

        private static void fail(MSBuildInvocationResult result, string message)
        {
            result.Failed = true;
            // Messages accumulate one per line, so a run that times out and then cannot be killed
            // reports both problems.
            result.Message = result.Message == null
                ? message
                : result.Message + Environment.NewLine + message;
        }

        /// <summary>
        /// Drains one redirected stream on its own background thread into a lock-guarded buffer.
        /// The thread ends at end of stream, on an exception (kept in Failure), or on the first
        /// chunk read after StopCollecting.
        /// </summary>
        private class OutputReader
        {
            private readonly StreamReader _reader;
            private readonly Thread _thread;
            private readonly StringBuilder _text = new StringBuilder();
            private readonly object _lockHandle = new object();
            private bool _collecting = true;

            public OutputReader(StreamReader reader)
            {
                _reader = reader;
                // As a background thread, it does not keep the host process alive if it stays
                // blocked in Read.
                _thread = new Thread(readOutput) { IsBackground = true };
                _thread.Start();
            }

            public Exception Failure { get; private set; }

            public string Text
            {
                get
                {
                    lock (_lockHandle)
                        return _text.ToString();
                }
            }

            public bool Wait(int milliseconds)
            {
                return _thread.Join(milliseconds);
            }

            public void StopCollecting()
            {
                lock (_lockHandle)
                    _collecting = false;
            }

            public void Close()
            {
                _reader.Close();
            }

            private void readOutput()
            {
                try
                {
                    var buffer = new char[4096];
                    int length;
                    while ((length = _reader.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        lock (_lockHandle)
                        {
                            // Checked under the same lock as StopCollecting, so once that method
                            // returns, Text no longer grows.
                            if (!_collecting)
                                return;
                            _text.Append(buffer, 0, length);
                        }
                    }
                }
                catch (Exception e)
                {
                    Failure = e;
                }
            }
        }
    }
}
