/*
 * Collects the warnings raised while a task runs, and also records which warnings were checked and
 * found not to apply. Every add method locks on the list object that Warnings currently holds.
 * Replacing that list through the setter therefore changes which object later calls lock on.
 * RemovedWarnings has no lock of its own and is only guarded when it is changed through these
 * methods.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common.PerformanceTracking;

namespace nCrunch.TestExecution
{
    [Serializable]
    public abstract class TaskOutput
    {
        private List<WarningWithHintText> _warnings = new List<WarningWithHintText>();
        private List<WarningId> _removedWarnings = new List<WarningId>();

        public List<WarningWithHintText> Warnings
        {
            get { return _warnings; }
            set { _warnings = value; }
        }

        public List<WarningId> RemovedWarnings
        {
            get { return _removedWarnings; }
            set { _removedWarnings = value; }
        }

        /// <summary>
        /// The warning is stored with a null hint text.
        /// </summary>
        public void AddWarning(WarningId warningId)
        {
            lock (_warnings)
            {
                Warnings.Add(new WarningWithHintText(warningId, null));
            }
        }

        public void AddWarningWithHintText(WarningWithHintText warningWithHintText)
        {
            lock (_warnings)
            {
                Warnings.Add(warningWithHintText);
            }
        }

        /// <summary>
        /// When condition is true, the warning id is added without hint text. When it is false, the
        /// id goes to RemovedWarnings, so callers can tell that the warning was ruled out rather
        /// than never checked. Both lists are changed under the same lock.
        /// </summary>
        public void AddWarningConditionally(Warning warning, bool condition)
        {
            lock (_warnings)
            {
                if (condition)
                    Warnings.Add(new WarningWithHintText(warning.Id, null));
                else
                    RemovedWarnings.Add(warning.Id);
            }
        }

        /// <summary>
        /// Same as the overload above, except that a true condition also stores hintText with the
        /// warning.
        /// </summary>
        public void AddWarningConditionally(Warning warning, string hintText, bool condition)
        {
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
