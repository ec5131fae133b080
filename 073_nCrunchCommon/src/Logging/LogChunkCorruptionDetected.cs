/*
 * Exception type that only passes its message to Exception.
 */
using System;

namespace nCrunch.Common.Logging
{
    public class LogChunkCorruptionDetected : Exception
    {
        public LogChunkCorruptionDetected(string message) : base(message)
        {
        }
    }
}
