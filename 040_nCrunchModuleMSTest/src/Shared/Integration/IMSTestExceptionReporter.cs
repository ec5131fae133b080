/*
 * Contract for passing a caught exception to a reporting sink.
 */
using System;

namespace nCrunch.Module.MSTest.Shared.Integration
{
    interface IMSTestExceptionReporter
    {
        void ReportException(Exception exception);
    }
}
