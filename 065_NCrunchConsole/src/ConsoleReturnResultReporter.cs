/*
 * Turns an IConsoleOutput's verdict into the process result by writing the decision input and a
 * 'Result: X' line through the writer.
 */
using System.Collections.Generic;
using nCrunch.Client.Model;

namespace NCrunch.Console
{
    public class ConsoleReturnResultReporter
    {
        protected readonly IOutputWriter outputWriter;

        public ConsoleReturnResultReporter(IOutputWriter outputWriter)
        {
            this.outputWriter = outputWriter;
        }

        public virtual ConsoleReturnResult Report(IConsoleOutput consoleOutput, ICollection<ModelTest> allTests)
        {
            // The result is computed before anything is written, so both lines describe the same
            // decision.
            var result = consoleOutput.DetermineConsoleReturnResult();
            outputWriter.WriteLine(consoleOutput.WriteDecisionInput());
            outputWriter.WriteLine($"Result: {result.ToString()}");
            return result;
        }
    }
}
