/*
 * Exception whose message is always "No data available".
 */
using System;

namespace nCrunch.Core.RuntimeDataInspection
{
  public class RdiNoDataAvailableException : Exception
  {
    public RdiNoDataAvailableException() : base("No data available")
    {
    }
  }
}
