/*
 * Supplies the warnings that currently apply across the engine.
 */
using System.Collections.Generic;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model
{
    public interface IGlobalWarningManager
    {
        IList<Warning> GetCurrentlyApplicableWarnings();
    }
}
