/*
 * Serializable outcome of a query, in one of three kinds: success with a value, error with a
 * message, or cancelled. Only the success constructor is public; errors and cancellations come
 * from the static factories, and the properties that a kind does not set keep their defaults.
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
