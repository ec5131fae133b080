/*
 * Lets work running on a thread be cancelled. TryExecuteRequest makes this request the thread's
 * current one while the delegate runs, and code inside the delegate calls CheckForCancellation,
 * which throws RequestCancelledException once IsCancelled is set.
 */
using System;

namespace nCrunch.Core.RuntimeDataInspection
{
    public class RdiDataRequest
    {
        /// <summary>
        /// Marked volatile so that a flag set on another thread is seen by the running check.
        /// </summary>
        public volatile bool IsCancelled;

        [ThreadStatic]
        private static RdiDataRequest _currentRequest;

        public Guid RequestId { get; }

        public static void CheckForCancellation()
        {
            var request = _currentRequest;

            if (request != null && request.IsCancelled)
                throw new RequestCancelledException();
        }

        public TQueryResponseType TryExecuteRequest<TQueryResponseType>(Func<TQueryResponseType> request)
        {
            _currentRequest = this;

            try
            {
                return request();
            }
            finally
            {
                _currentRequest = null;
            }
        }

        public RdiDataRequest(Guid requestId)
        {
            RequestId = requestId;
        }
    }
}
