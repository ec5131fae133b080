/*
 * Prints the text of each chunk that the CoreLogListener base passes to handleLoggedChunk to the
 * console.
 */
using System;
using nCrunch.Common.Logging;

namespace nCrunch.Core.Logging
{
    public class CoreConsoleLogListener : CoreLogListener
    {
        protected override void handleLoggedChunk(LogDataChunk chunk)
        {
            Console.Write(chunk.ToString());
        }
    }
}
