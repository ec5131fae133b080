/*
 * Carries one component's compilation output to TeamCityAsyncReporter. The lists start empty so
 * callers can add to them directly, and TeamCityReporter overwrites DateTimeOffset when the
 * message is queued.
 */
using System;
using System.Collections.Generic;

namespace NCrunch.Console
{
    public class TeamCityCompilationMessage
    {
        public TeamCityCompilationMessage()
        {
            Errors = new List<string>();
            Warnings = new List<string>();
            Messages = new List<string>();
        }

        public string ComponentName { get; set; }
        public List<string> Errors { get; set; }
        public List<string> Warnings { get; set; }
        public List<string> Messages { get; set; }
        public string Verb { get; set; }
        public DateTimeOffset DateTimeOffset { get; set; }
    }
}
