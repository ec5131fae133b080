/*
 * Serializable outcome of an RDI query, which is a result, an error message or a cancellation,
 * told apart by ResultType. Members not set for a kind keep their default values.
 */
using System;

namespace nCrunch.Core.RuntimeDataInspection
{
    [Serializable]
    public class RdiQueryResult<T>
    {
        public static RdiQueryResult<T> CreateErrorResult(string errorMessage)
        {
            return new RdiQueryResult<T>(errorMessage);
        }

        public static RdiQueryResult<T> CreateCancelledResult()
        {
            return new RdiQueryResult<T>(QueryResultType.Cancelled);
        }

        /// <summary>
        /// The only public constructor, so direct construction always means success. Errors and
        /// cancellation go through the static factories.
        /// </summary>
        public RdiQueryResult(T result)
        {
            Result = result;
            ResultType = QueryResultType.Successful;
        }

        private RdiQueryResult(string errorMessage)
        {
            ErrorMessage = errorMessage;
            ResultType = QueryResultType.Error;
        }

        private RdiQueryResult(QueryResultType resultType)
        {
            ResultType = resultType;
        }

        public QueryResultType ResultType { get; }
        public T Result { get; }
        public string ErrorMessage { get; }
    }
}
