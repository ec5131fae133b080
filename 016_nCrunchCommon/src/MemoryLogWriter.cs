/*
 * Collects logged lines in memory, ignoring verbosity, under one lock so concurrent writers and
 * LoggedText readers always see whole lines.
 */
using System.Text;
using nCrunch.Common.Logging;

namespace nCrunch.Common {
   public class MemoryLogWriter : ILogWriter {
      private readonly object loggingLock = new object();
      private readonly StringBuilder logWriter = new StringBuilder();

      public void WriteLine(string line, LogVerbosity verbosity) {
         lock (loggingLock)
            logWriter.AppendLine(line);
      }

      public string LoggedText {
         get {
            lock (loggingLock) {
               return logWriter.ToString();
            }
         }
      }
   }
}
