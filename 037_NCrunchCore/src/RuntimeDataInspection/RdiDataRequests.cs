/*
 * Defines the serializable request for reading a test's recorded data values, with its filters, a
 * deduplication flag and a value limit. It also defines the matching response, which holds either
 * the value set with its counts or an error message on its own.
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
        public RdiReadDataValuesRequest(Guid requestId, TestName contextualTest, RdiDataPointExpandedFilter[] filters, String rdiStorageId, Dictionary<Int32, RdiComponentStructure> rdiStructuresByComponentMappingId, bool deduplicateValues, int dataValueLimit)
        : base(requestId, contextualTest, rdiStorageId, rdiStructuresByComponentMappingId)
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
        /// Success form, in which ErrorMessage stays null. The error-only constructor below leaves
        /// DataValues null and both counts at zero, so callers can tell the two forms apart by
        /// which member is set.
        /// </summary>
        public RdiReadDataValuesResponse(RdiDataValueSet dataValues, int totalDataValuesExcludingLimit, int unsearchableFrames)
        {
            DataValues = dataValues;
            TotalDataValuesExcludingLimit = totalDataValuesExcludingLimit;
            UnsearchableFrames = unsearchableFrames;
        }

        public RdiReadDataValuesResponse(String errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        public RdiDataValueSet DataValues { get; }

        public String ErrorMessage { get; }

        public int TotalDataValuesExcludingLimit { get; }

        public int UnsearchableFrames { get; }
    }
}
