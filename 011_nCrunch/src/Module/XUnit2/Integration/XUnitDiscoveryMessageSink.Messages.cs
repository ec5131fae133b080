using System;
using nCrunch.Common.Logging;
using Xunit.Abstractions;

namespace nCrunch.Module.XUnit2.Integration
{
    public partial class XUnitDiscoveryMessageSink
    {
        /// <summary>
        /// Each discovered case is stored through discoverTest; the end of discovery releases
        /// WaitUntilComplete. Errors abort discovery and are kept as warnings.
        /// </summary>
        public override bool OnMessage(IMessageSinkMessage message)
        {
            try
            {
                if (message is ITestCaseDiscoveryMessage discoveryMessage)
                    discoverTest(discoveryMessage.TestCase);
                else if (message is IDiscoveryCompleteMessage)
                    MarkComplete();

                return true;
            }
            catch (Exception ex)
            {
                Logger.LogLine(LogVerbosity.Default, "Error while processing xunit message: " + ex);
                Warnings.Add(ex.ToString());
                MarkComplete();
                return false;
            }
        }
    }
}
