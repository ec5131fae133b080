/*
 * Declares a console output that is first given a snapshot, processing tasks and a model data
 * store, then yields the run's return result, its solution coverage and a decision-input string.
 */
using System.Collections.Generic;
using nCrunch.Client.Model;
using nCrunch.Client.Processing;
using nCrunch.Core;

namespace NCrunch.Console
{
    public interface IConsoleOutput
    {
        IConsoleOutput Initialise(ISnapshot snapshot, IEnumerable<LocalProcessingTask> tasks, IModelDataStore dataStore);
        ConsoleReturnResult DetermineConsoleReturnResult();
        ConsoleReturnSolutionCoverage DetermineSolutionCoverage();
        string WriteDecisionInput();
    }
}
