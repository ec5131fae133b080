/*
 * Serializable request for data values that match expanded data point filters, with options to
 * remove duplicates and to limit how many values are returned. The response carries either the
 * values, their total count ignoring the limit and the number of unsearchable frames, or an error
 * message. RdiReaderException is the exception the log reader throws for a missing or invalid
 * frame.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.Core.RuntimeDataInspection
{
  [Serializable]
  public class RdiReadDataValuesRequest : RdiTestDataRequest
  {
    public RdiReadDataValuesRequest(Guid requestId, TestName contextualTest, RdiDataPointExpandedFilter[] filters, string rdiStorageId, Dictionary<int, RdiComponentStructure> rdiStructuresByComponentMappingId, bool deduplicateValues, int dataValueLimit) : base(requestId, contextualTest, rdiStorageId, rdiStructuresByComponentMappingId)
    {
      Filters = filters;
      DeduplicateValues = deduplicateValues;
      DataValueLimit = dataValueLimit;
    }

    public RdiDataPointExpandedFilter[] Filters { get; }
    public bool DeduplicateValues { get; }
    public int DataValueLimit { get; }
  }

  [Serializable]
  public class RdiReadDataValuesResponse
  {
    /// <summary>
    /// TotalDataValuesExcludingLimit reports how many values were found before the limit cut them
    /// down.
    /// </summary>
    public RdiReadDataValuesResponse(RdiDataValueSet dataValues, int totalDataValuesExcludingLimit, int unsearchableFrames)
    {
      DataValues = dataValues;
      TotalDataValuesExcludingLimit = totalDataValuesExcludingLimit;
      UnsearchableFrames = unsearchableFrames;
    }

    /// <summary>
    /// The error form leaves DataValues null and both counts at 0.
    /// </summary>
    public RdiReadDataValuesResponse(string errorMessage)
    {
      ErrorMessage = errorMessage;
    }

    public RdiDataValueSet DataValues { get; }
    public string ErrorMessage { get; }
    public int TotalDataValuesExcludingLimit { get; }
    public int UnsearchableFrames { get; }
  }

  public class RdiReaderException : Exception
  {
    public RdiReaderException(string message) : base(message)
    {
    }
  }
}
