using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestRuntime;

namespace nCrunch.TestExecution
{
    /// <summary>
    /// Base class for containers of results that originate from remote tasks. Allows warnings to be attached to the output.
    /// </summary>
    [Serializable]
    public abstract class TaskOutput
    {
        /// <summary>
        /// Fields are initialised inline so a new output always starts with empty, non-null lists;
        /// assigning null through the setters removes that guarantee.
        /// </summary>
        private List<WarningWithHintText> _warnings = new List<WarningWithHintText>();
        private List<WarningId> _removedWarnings = new List<WarningId>();

        /// <summary>
        /// Gets or sets the warnings.
        /// </summary>
        public List<WarningWithHintText> Warnings
        {
            get { return _warnings; }
            set { _warnings = value; }
        }

        /// <summary>
        /// Gets or sets the removed warnings.
        /// </summary>
        public List<WarningId> RemovedWarnings
        {
            get { return _removedWarnings; }
            set { _removedWarnings = value; }
        }

        /// <summary>
        /// Adds a warning to the task.
        /// </summary>
        public void AddWarning(WarningId warningId)
        {
            // Every add method locks on the current warnings list, so replacing Warnings while
            // adds are in progress splits callers across two different locks.
            lock (_warnings)
                Warnings.Add(new WarningWithHintText(warningId, null));
        }

        /// <summary>
        /// Adds a warning to the task.
        /// </summary>
        public void AddWarningWithHintText(WarningWithHintText warningWithHintText)
        {
            lock (_warnings)
                Warnings.Add(warningWithHintText);
        }

        /// <summary>
        /// Conditionally adds a warning. If the condition evaluates to true, the warning is added, otherwise
        /// the warning is removed. This ensures that multiple calls to add a warning with the same ID override
        /// one another so long as the condition is correct.
        /// </summary>
        public void AddWarningConditionally(Warning warning, bool condition)
        {
            lock (_warnings)
            {
                // A false condition records the ID as removed instead of deleting entries, so
                // earlier additions of the same ID stay in Warnings and the receiver must
                // reconcile both lists.
                if (condition)
                    Warnings.Add(new WarningWithHintText(warning.Id, null));
                else
                    RemovedWarnings.Add(warning.Id);
            }
        }

        /// <summary>
        /// Conditionally adds a warning. If the condition evaluates to true, the warning is added, otherwise
        /// the warning is removed. This ensures that multiple calls to add a warning with the same ID override
        /// one another so long as the condition is correct.
        /// </summary>
        public void AddWarningConditionally(Warning warning, string hintText, bool condition)
        {
            // Additions to RemovedWarnings take the same warnings-list lock, so both lists change
            // together under a single lock.
            lock (_warnings)
            {
                if (condition)
                    Warnings.Add(new WarningWithHintText(warning.Id, hintText));
                else
                    RemovedWarnings.Add(warning.Id);
            }
        }
    }
}
