using System;
using nCrunch.Core.GlobalErrorHandling;

namespace nCrunch.Client.UI.TestTree.TreeRows
{
    /// <summary>
    /// This row represents an error at the global level or
    /// one which is not attributable to any specific method
    /// or class.
    /// </summary>
    [Serializable]
    public class ErrorRow : TestTreeRow
    {
        /// <summary>
        /// Held so the context menu and trace pane work on the same global error the row was built
        /// from.
        /// </summary>
        private GlobalError _error;

        /// <summary>
        /// Global errors have no parent row, and the error's Id becomes the row id.
        /// </summary>
        public ErrorRow(GlobalError error) : base(null, error.Id)
        {
            _error = error;
            Name = ShortenedName = _error.Name;

            // Fixed image slot for global errors. It is not a status value, unlike the indices
            // used by test rows.
            PrimaryImageIndex = 12;
        }

        public override object GetContextualObject()
        {
            return _error;
        }

        public GlobalError Error
        {
            get
            {
                return _error;
            }
        }

        public override VisualTraceOutput GetTraceOutput()
        {
            return new VisualErrorTraceOutput(_error);
        }

        public override void ApplyStructureDependentValues()
        {
            // Nothing to do
        }

        /// <summary>
        /// Error rows show no status text.
        /// </summary>
        protected override string getStatusString()
        {
            return string.Empty;
        }
    }
}
