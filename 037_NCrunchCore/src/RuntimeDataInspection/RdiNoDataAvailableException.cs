/*
 * Exception with the fixed message "No data available" and no other state.
 */
using System;

namespace nCrunch.Core.RuntimeDataInspection
{
    public class RdiNoDataAvailableException : Exception
    {
        public RdiNoDataAvailableException()
        : base("No data available")
        {
        }
    }
}
