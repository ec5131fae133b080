/*
 * Per-thread state through Thread extension methods, kept in [ThreadStatic] fields. The thread
 * argument is not read, so each getter returns what the calling thread stored, and stays null
 * until that thread sets it.
 */
using System;
using System.Threading;
using nCrunch.Common.Logging;

namespace nCrunch.Common
{
    public static class CommonThreadExtensions
    {
        [ThreadStatic] private static string _customName;
        [ThreadStatic] private static ILogWriter _logWriter;

        public static void SetLogWriter(this Thread thread, ILogWriter writer)
            => _logWriter = writer;

        public static ILogWriter GetLogWriter(this Thread thread) => _logWriter;

        public static void SetCustomName(this Thread thread, string customName)
            => _customName = customName;

        public static string GetCustomName(this Thread thread) => _customName;
    }
}
