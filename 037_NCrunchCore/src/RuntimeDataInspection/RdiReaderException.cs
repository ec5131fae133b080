/*
 * Exception the log reader throws for missing index files and out-of-range frame indexes.
 */
using System;

namespace nCrunch.Core.RuntimeDataInspection
{
    public class RdiReaderException : Exception
    {
        public RdiReaderException(String message)
        : base(message)
        {
        }
    }
}
