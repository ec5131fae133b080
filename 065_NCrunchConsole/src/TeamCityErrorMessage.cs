/*
 * Describes one error for TeamCityAsyncReporter; Critical selects a buildProblem instead of a
 * WARNING message.
 */
using System;

namespace NCrunch.Console
{
    public class TeamCityErrorMessage
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public DateTimeOffset DateTimeOffset { get; set; }
        public bool Critical { get; set; }
    }
}
