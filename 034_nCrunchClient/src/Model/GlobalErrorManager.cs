/*
 * Keeps the current global errors keyed by Id and publishes a GlobalErrorsUpdatedEvent when the
 * set changes.
 */
using System.Collections.Generic;
using nCrunch.Common.EventPiping;

namespace nCrunch.Core.GlobalErrorHandling
{
    public partial class GlobalErrorManager
    {
        private Dictionary<string, GlobalError> _errors = new Dictionary<string, GlobalError>();

        public GlobalErrorManager()
        {
        }

        public void AddError(GlobalError error)
        {
            // An error whose Id is already present replaces the stored one, and the event is still
            // published.
            _errors[error.Id] = error;
            EventRouter.Publish(new GlobalErrorsUpdatedEvent());
        }

        public void RemoveErrors(string[] errorIds)
        {
            if (errorIds.Length == 0)
                return;

            // The event goes out at most once per call, and only when at least one listed Id was
            // present; unknown Ids are ignored.
            var errorsRemoved = false;

            foreach (var id in errorIds)
            {
                if (_errors.ContainsKey(id))
                {
                    _errors.Remove(id);
                    errorsRemoved = true;
                }
            }

            if (errorsRemoved)
                EventRouter.Publish(new GlobalErrorsUpdatedEvent());
        }

        public IEnumerable<GlobalError> Errors => _errors.Values;

        public bool ErrorExists(string id)
        {
            return _errors.ContainsKey(id);
        }
    }
}
